/*
 * Exposes an Arcam AVR's room EQ mode as a Crestron RAD extension device, with a title, an icon,
 * an EQ label and a selectable list of EQ modes. The constructor creates those properties and the
 * list. Initialize sets defaults, creates the AVRCS controller and wires its feedback callbacks.
 * It then lets subclasses fill eqModes, publishes that list and opens the TCP connection. A UI
 * selection looks the chosen name up in eqModes and sends its number to the device. Device
 * feedback updates the label, the title and Connected.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.DeviceTypes;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Janus.Crestron.Arcam.SA30Series;


namespace Janus.Crestron.Arcam.SA30Series {
	public class AVRExtension : AExtensionDevice, ITcp, ISerial {
		private PropertyValue<string> _titleState;
		private PropertyValue<string> _deviceIcon;
		private PropertyValue<string> _eqButtonsLabel;

		private ObjectList _eqModes;

		private ClassDefinition _eqclassDefinition;

		/// <summary>
		/// Hides the base member of the same name, so base-class code does not see this controller;
		/// it stays null until Initialize.
		/// </summary>
		new public AVRCS _instance = null;

		private bool _deviceState;

		private readonly AvailableValuesAttribute EQ_MODES = new AvailableValuesAttribute(new[] { "^eq1", "^eq2", "^eq3", "^eq4", "^eq5", "^eq6", "^eq7", "^eq8", "^eq9", "^eq10", "^eq11", "^eq12", "^eq13"});

		protected Dictionary<VideoConnections, ushort> sourceLookup = new Dictionary<VideoConnections, ushort>();

		/// <summary>
		/// Maps each display name to the mode number passed to fnSetRoomEqMode; it stays empty
		/// unless a subclass fills it in setEqModes.
		/// </summary>
		protected Dictionary<string, ushort> eqModes = new Dictionary<string, ushort>();

		private Dictionary<string, IPropertyValue> _properties = new Dictionary<string, IPropertyValue>();
		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug (typeof(AVRCS).FullName);

		#region ITcp Members
		/// <summary>
		/// Explicit ITcp implementation that simply returns the base Port.
		/// </summary>
		int ITcp.Port {
			get {
				return base.Port;
			}
		}
		#endregion
		/// <summary>
		/// Protected, so only subclasses can create an instance.
		/// </summary>
		protected AVRExtension() {
			this._titleState = base.CreateProperty<string>(new PropertyDefinition("titlestate", "titlestate", DevicePropertyType.String));
			this._deviceIcon = base.CreateProperty<string>(new PropertyDefinition("deviceicon", "deviceicon", DevicePropertyType.String));
			this._eqButtonsLabel = base.CreateProperty<string>(new PropertyDefinition("eqButtonsLabel", "eqButtonsLabel", DevicePropertyType.String));

			this._eqclassDefinition = base.CreateClassDefinition("item");
			this._eqclassDefinition.AddProperty(new PropertyDefinition("Name", "Name", DevicePropertyType.String));
			this._eqModes = base.CreateList(new PropertyDefinition("eqButtonSource", "eqButtonSource", DevicePropertyType.StateDefinedList, this._eqclassDefinition));
	


			this._properties["titlestate"] = this._titleState;
			this._properties["deviceicon"] = this._deviceIcon;
			this._properties["eqButtonsLabel"] = this._eqButtonsLabel;
		}

		/// <summary>
		/// Hook for subclasses, called in Initialize just before UpdateEqModes, so entries added
		/// here appear in the published list.
		/// </summary>
		public virtual void setEqModes() {

		}

 		public override void Dispose() {
			base.Dispose();
			DBG.d ("HOME Dispose");
			if (_instance != null) {
				_instance.Dispose();
			}
		}

		#region ITcp Members
		/// <summary>
		/// The feedback callbacks and limitPoll are assigned before CreateTCPConnection, so a
		/// handler exists for feedback from the new connection.
		/// </summary>
		public void Initialize(IPAddress ipAddress, int port) {
			base.Log("Rad Driver: Initialize Enter ~.");

			this._deviceState = true;
			this._titleState.Value = "";
			this._deviceIcon.Value = this._deviceState ? "icRemoteRegular" : "icRemoteRegular";
			this._eqButtonsLabel.Value = "";

			_instance = new AVRCS();
			_instance.DigitalOutCallbackFn = new AVRCS.Digital_TwoIntParamDelegate(digitalFeedbackProc);
			_instance.AnalogOutCallbackFn = new AVRCS.Analog_TwoIntParamDelegate(analogFeedbackProc);
			_instance.StrOutCallbackFn = new AVRCS.StringParamDelegate(stringFeedbackProc);
			_instance.StrOutArrayCallbackFn = new AVRCS.StringArrayParamDelegate(stringArrayProc);

			setEqModes();
			UpdateEqModes(eqModes);

			_instance.limitPoll = (int)AVRCS.PollMode.EXTENSION;
			_instance.CreateTCPConnection(ipAddress.ToString(), 50000);
			
			base.Commit();
		}

		/// <summary>
		/// Rebuilds the list from scratch, adding one item named after each key in dictionary
		/// enumeration order, then commits so the UI sees it.
		/// </summary>
		private void UpdateEqModes(Dictionary<string, ushort> eqModes) {
			_eqModes.Clear();
			foreach (KeyValuePair<string, ushort> keyvalue in eqModes) {
				ObjectValue obj = base.CreateObject(this._eqclassDefinition);
				obj.GetValue<string>("Name").Value = keyvalue.Key;
				_eqModes.AddObject(obj);
			}
			base.Commit();
		}

		/// <summary>
		/// Returns Success for every command, including unknown ones; eqItemSelected takes the
		/// chosen item name from parameters[0].
		/// </summary>
		protected override IOperationResult DoCommand(string command, string[] parameters) {
			switch (command) {
			case ("eqItemSelected"):
				DBG.d("eqItemSelected" + parameters[0]);
				setRoomEqmode(parameters[0]);
				break;
			default:
				ErrorLog.Warn("AVRExtension: Unhandled command: " + command);
				break;
			}
			base.Commit();
			return new OperationResult(OperationResultCode.Success);
		}
		/// <summary>
		/// Accepts any property write without storing it and reports success.
		/// </summary>
		protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value) {
			base.Commit();
			return new OperationResult(OperationResultCode.Success);
		}
		protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value) {
			return new OperationResult(OperationResultCode.Success);
		}

		#region Private Functions


		/// <summary>
		/// An unknown name throws on the dictionary lookup, which is caught and logged, so nothing
		/// is sent; exceptions from fnSetRoomEqMode are swallowed the same way.
		/// </summary>
		private void setRoomEqmode(string name) {
			try {
				this._instance.fnSetRoomEqMode(eqModes[name]);
			} catch {
				DBG.e("Invalid eqModes : " + name);
			}

		}


		#endregion

		#region CMDFeedback

		/// <summary>
		/// Only the CONNECTED join is handled: 1 sets Connected, and any other value clears it.
		/// </summary>
		private void digitalFeedbackProc(ushort type, ushort value) {
			switch (type) {
			case (ushort)AVRCS.DigitalJoin.CONNECTED:
				if (value == 1) {
					this.Connected = true;
				} else {
					this.Connected = false;
				}
				break;
			}
		}

		private void analogFeedbackProc(ushort type, ushort value) {
			switch (type) {
			case (ushort)AVRCS.AnalogJoin.ROOM_EQ_MODE:
				DBG.d("analogFeedbackProc :: Room EQ");
				_updateEqLabel(value);
				break;
			}
		}

		private void stringFeedbackProc(ushort type, SimplSharpString value) {
		}

		private void stringArrayProc(ushort type, ushort idx, SimplSharpString value) {
		}

		#endregion


		#region Private Update Logic


		/// <summary>
		/// A value of 0 shows "Off" and 3 shows "EQ 3"; the title mirrors the label, and the commit
		/// pushes both to the UI.
		/// </summary>
		private void _updateEqLabel(ushort value) {
			DBG.d("_updateEqLabel Value :: " + value);
			_eqButtonsLabel.Value = (value == 0) ? "Off" : "EQ "+value;
			_titleState.Value = _eqButtonsLabel.Value;

			DBG.d("_eqButtonsLabel.Value :: ");

			base.Commit();
		}


		#endregion


	}
	#endregion
}
