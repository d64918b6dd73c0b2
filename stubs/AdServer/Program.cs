// A plain stand-in for the ad network's server: dotnet run --project stubs/AdServer -- --urls http://127.0.0.1:5080
new ZALVILIX.Stubs.AdServer().Build(args).Run();
