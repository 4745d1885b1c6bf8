// A host that joins the storage: its settings come from the "OnlineStorage" section of appsettings.json.
using OnlineStorage;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddOnlineStorageServices();

var app = builder.Build();
app.UseOnlineStorage("storage");
app.UseOnlineStorageEmbedded("files");
app.Run();
