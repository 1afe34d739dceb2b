/*
 * Runs the web app with UseMelnoren applied to both the builder and the app.
 */
using Melnoren.Apis;

var builder = WebApplication.CreateBuilder(args);
builder.UseMelnoren();

var app = builder.Build();
app.UseMelnoren();

app.Run();
