// Stand-in for the maker's licence server, which cannot be had here. It answers every
// POST /app/{task} that Connetion sends with a refusal (state 6, enum_ret_licence_error) and
// has no other answer: no licence is ever granted, so the trial edition's limits stay.
// Start it with --urls http://127.0.0.1:8089 and point the program at it with
// HTTP_PROXY=http://127.0.0.1:8089.
using System.Text.Json;
using PaintMagic;

WebApplication app = WebApplication.Create(args);

app.MapPost("/app/{task}", (string task) =>
{
    string answer = JsonSerializer.Serialize(new Dictionary<string, object> { ["state"] = 6, ["UUID_KEY"] = "", ["DLL_KEY"] = "" });
    return Results.Text(JsonSerializer.Serialize(new List<string> { AesEncryption.Encrypt(answer, true) }), "application/json");
});

app.Run();
