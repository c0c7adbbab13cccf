/*
 * Response validator whose constructor passes id and dataValidation to the base and also assigns
 * them to Id and DataValidation; ValidateResponse ignores its arguments and returns a
 * ValidatedRxData built from false and null.
 */
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.DeviceTypes.RADAVReceiver;
namespace Crestron.RAD.Drivers.AVReceivers
{
	
    class DelimiterValidator : ResponseValidation
    {
        public DelimiterValidator(byte id, DataValidation dataValidation) : base(id, dataValidation)
        {
            Id = id;
            DataValidation = dataValidation;
        }

        public override ValidatedRxData ValidateResponse(string response, CommonCommandGroupType commandGroup)
        {
            return new ValidatedRxData(false, null);
        }
    }
}
