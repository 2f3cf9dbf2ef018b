// A stand-in for Clay's REST API (clay.cl): start it with --urls http://127.0.0.1:PORT [--data file.json].
ClayApi.ClayApiServer.Build(args).Run();
