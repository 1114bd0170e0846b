// Stand-in for the unit website (stubs/TitanBridge): serves the app API and sign-in page on this machine.
Titan.Bridge.Bridge.Create(args).Run();
