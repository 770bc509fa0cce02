// Stand-ins for the outside services the engine calls (see StandIn.cs), started on loopback:
//   dotnet run --project stubs/Services -- --urls http://127.0.0.1:5100
await Sollanex.Stubs.Services.StandIn.Create(args).RunAsync();
