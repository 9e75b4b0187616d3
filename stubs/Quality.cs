// Stand-in for the OPC Foundation's .NET API (Opc, Opc.Da), which no registry here serves:
// only Opc.Da.Quality is called, so it holds the OPC DA quality codes and no more.
namespace Opc.Da
{
	public enum Quality
	{
		Bad = 0x00,
		Bad_ConfigurationError = 0x04,
		Bad_CommFailure = 0x18,
		Uncertain = 0x40,
		Good = 0xC0
	}
}
