// Stand-in for PrireRia's servers (they can't be had): see Backend.cs.
await PrireriaBackend.Backend.Create(args, new PrireriaBackend.BackendState()).RunAsync();
