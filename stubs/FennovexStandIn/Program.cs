// Starts the Fennovex stand-in on the loopback address given as the first argument.
using FennovexStandIn;

var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
var app = FennovexStandInServer.Build(url, new FennovexStandInServer());
app.Run();
