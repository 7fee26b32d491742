/*
 * Gives a connection string, from which a DbOperations can be built.
 */
namespace CyvaRia
{
	public interface IConnParam
	{
		string ConnectionString { get; }
	}
}
