// Stand-in for the Senspider server that 001's client connects to. It listens on 127.0.0.1 with a
// WebSocket at "/" and the Web API POST /capture/start and /capture/stop, which check the x-ssp-api-key
// header. A capture start sends a capture-start packet (128) and then the csv rows as raw-data packets (2)
// on every open WebSocket; a capture stop sends a capture-stop packet (129).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;

static class SenspiderServer
{
    const byte CaptureStartPacket = 128;
    const byte CaptureStopPacket = 129;
    const byte RawDataPacket = 2;

    public static async Task Run(int port, string apiKey, List<short[]> rows)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var sockets = new ConcurrentDictionary<WebSocket, bool>();
        app.UseWebSockets();
        app.Map("/", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            sockets[socket] = true;
            try
            {
                var buffer = new byte[1024];
                while ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
                {
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            sockets.TryRemove(socket, out _);
        });

        async Task<IResult> Capture(HttpRequest request, bool start)
        {
            if (request.Headers["x-ssp-api-key"] != apiKey)
            {
                return Results.Json(new { errors = new[] { new { code = "401", message = "Invalid API key" } } },
                    statusCode: StatusCodes.Status401Unauthorized);
            }
            foreach (var socket in sockets.Keys)
            {
                await Send(socket, start ? CaptureStartPacket : CaptureStopPacket, []);
                for (var i = 0; start && i < rows.Count; i++)
                {
                    // 1 epoch: 8-byte time tag, then 8 channels as Int16
                    var epoch = new byte[24];
                    BinaryPrimitives.WriteInt64LittleEndian(epoch, i);
                    for (var ch = 0; ch < 8; ch++)
                    {
                        BinaryPrimitives.WriteInt16LittleEndian(epoch.AsSpan(8 + ch * 2), rows[i][ch]);
                    }
                    await Send(socket, RawDataPacket, epoch);
                }
            }
            return Results.StatusCode(StatusCodes.Status202Accepted);
        }
        app.MapPost("/capture/start", (HttpRequest request) => Capture(request, true));
        app.MapPost("/capture/stop", (HttpRequest request) => Capture(request, false));
        await app.RunAsync();
    }

    // header, reserve, payload length (Int32), payload
    static Task Send(WebSocket socket, byte header, byte[] payload)
    {
        var packet = new byte[6 + payload.Length];
        packet[0] = header;
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(2), payload.Length);
        payload.CopyTo(packet, 6);
        return socket.SendAsync(packet, WebSocketMessageType.Binary, true, CancellationToken.None);
    }
}
