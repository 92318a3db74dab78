// Stand-in for the customer's clocking server and the registration service, which can't be had
// here. Start: dotnet run -- --urls http://127.0.0.1:PORT --data FOLDER
Server.StandInServer.Create(args).Run();
