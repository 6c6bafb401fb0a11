// Stand-in for the Jalderia chat server (the real one can't be had): see ChatServer.cs.
await JalderiaServer.ChatServer.Create(args, new JalderiaServer.ChatStore()).RunAsync();
