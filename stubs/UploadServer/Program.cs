// Stand-in for the error-report upload server (http://uploads.example/errorreports/) that FileUploader
// sends to, which cannot be had here. Listens on http://127.0.0.1:PORT (first argument, 8080 by default)
// and saves uploads into a folder (second argument, "uploads" by default). It is reached directly or as
// the proxy for uploads.example, so it routes by path, not by host.
string port = args.Length > 0 ? args[0] : "8080";
string folder = Directory.CreateDirectory(args.Length > 1 ? args[1] : "uploads").FullName;

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
WebApplication app = builder.Build();

app.MapPost("/errorreports/uploadOnly.php", async (HttpRequest request) =>
{
    IFormFile file = (await request.ReadFormAsync()).Files["file"];
    string name = Path.GetFileName(file.FileName);
    using (FileStream stream = File.Create(Path.Combine(folder, name)))
    {
        await file.CopyToAsync(stream);
    }
    return Results.Text($"{name} {file.Length}");
});
app.MapPost("/errorreports/Empty.php", () => Results.Ok());

app.Run();
