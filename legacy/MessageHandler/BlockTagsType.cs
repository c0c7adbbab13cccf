/*
 * Enumerates positions a tag can hold relative to a block.
 */
namespace Janus.MessageHandler
{
	internal enum BlockTagsType
	{
		SINGLE = 0,
		BLOCKSTART = 1,
		BLOCKEND = 2,
		INBLOCK = 3,
		NONE = 4
	}
}
