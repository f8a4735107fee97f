namespace Talvivio.Mcp
{
	// Lo mínimo que tiene que poder hacer un medio para llevar mensajes hasta un
	// MCP. Lee y escribe de a una línea: eso es literalmente el trabajo de
	// stdio y de los mensajes sueltos por HTTP.
	public interface ITransport
	{
		bool Open();
		bool Send(string cLine);
		/// <summary>
		/// A null result can mean a timeout or a closed channel, and TimedOut tells them apart.
		/// </summary>
		string ReadLine(int nTimeoutMs);
		void Close();
		bool TimedOut { get; }
		string LastError { get; }
		bool IsOpen { get; }
	}
}
