// Stand-in for the messenger's backend (the "BFF"), which can't be had here.
// Start: dotnet run --project stubs/Ralvadex.Messenger.BffStandIn -- --urls http://127.0.0.1:5080
Ralvadex.Messenger.BffStandIn.StandInServer.Build(args).Run();
