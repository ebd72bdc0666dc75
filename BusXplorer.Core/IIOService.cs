/*
 * Byte-stream connection to a host and port, with events for incoming data and connection changes.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace BusXplorer.Core;

public interface IIOService
{
	Task Open(string host, int port);

	void Write(byte[] value);

	Task Close();

	/// <summary>
	/// Text goes out as UTF-8 bytes through the byte overload.
	/// </summary>
	void Write(string value) => Write(Encoding.UTF8.GetBytes(value));

	event EventHandler<byte[]>? DataReceived;
	event EventHandler<bool>? ConnectionChanged;
}
