// Stand-in for the BRALALIN REST API, which can't be had here: a small in-memory server with only
// what the Windows app calls. Options: --urls http://127.0.0.1:5080 --latest-version 1.0.1
ApiServer.Server.Create(args).Run();
