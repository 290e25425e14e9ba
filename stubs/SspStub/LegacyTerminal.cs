// Stand-in for an SSP-legacy terminal, which connects to the RawData and Control ports of 005's client.
// On "STRG" over the control socket it sends the csv rows over the raw socket, 16 bytes a row (8 Int16
// little-endian); on "OTRG" it sends no more. It answers each command with one line naming it.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

static class LegacyTerminal
{
    public static async Task Run(int rawPort, int controlPort, List<short[]> rows)
    {
        using var raw = new TcpClient();
        await raw.ConnectAsync("127.0.0.1", rawPort);
        using var control = new TcpClient();
        await control.ConnectAsync("127.0.0.1", controlPort);
        var rawStream = raw.GetStream();
        var controlStream = control.GetStream();
        var reader = new StreamReader(controlStream, Encoding.ASCII);
        string command;
        while ((command = await reader.ReadLineAsync()) != null)
        {
            if (command == "STRG")
            {
                var data = new byte[rows.Count * 16];
                for (var i = 0; i < rows.Count * 8; i++)
                {
                    BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(i * 2), rows[i / 8][i % 8]);
                }
                await rawStream.WriteAsync(data);
            }
            await controlStream.WriteAsync(Encoding.ASCII.GetBytes(command + " OK\n"));
        }
    }
}
