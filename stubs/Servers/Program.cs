// Stand-in for the servers NorviLin calls: starts the local app, e.g. `dotnet run --project stubs/Servers -- --urls http://127.0.0.1:5080`.
Servers.ServerApp.Build(args).Run();
