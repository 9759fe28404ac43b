// Stand-in for the TV service's API (see README). It starts with no account and no support code,
// so every activation is refused until a test's own call adds an account to its state.
ApiServer.StandInServer.Build(args, new ApiServer.StandInState()).Run();
