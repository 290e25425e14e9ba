// Stand-ins for the two devices that the SSP clients talk to (see SenspiderServer.cs and LegacyTerminal.cs).
//   SspStub server <port> <api key> <csv file>
//   SspStub terminal <raw data port> <control port> <csv file>
// The csv file holds the samples to send: 8 integers a row.
var rows = File.ReadAllLines(args[^1])
    .Where(line => line.Trim() != "")
    .Select(line => line.Split(',').Select(short.Parse).ToArray())
    .ToList();
if (args[0] == "server")
{
    await SenspiderServer.Run(int.Parse(args[1]), args[2], rows);
}
else
{
    await LegacyTerminal.Run(int.Parse(args[1]), int.Parse(args[2]), rows);
}
