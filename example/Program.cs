// The start: `dotnet run --project example [-- --port N | --connect N]` starts a host session, or
// joins the host on this machine as the next client, then reads one command a line.
using System;
using System.Collections.Concurrent;
using System.Threading;
using LethalLib.Modules;
using VelleVo.Example;

int? port = null, connect = null;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    if (args[i] == "--connect") connect = int.Parse(args[i + 1]);
}
Session.Boot();
foreach (Items.ShopItem item in Items.shopItems)
    Console.WriteLine($"Shop: {item.item.itemName}, {item.price} credits" + (item.itemInfo != null ? " (info node)" : ""));
foreach (Items.ScrapItem scrap in Items.scrapItems)
    Console.WriteLine($"Scrap: {scrap.item.itemName}, rarity {scrap.rarity}");
using var session = new Session(Console.Out, port, connect) { RealTime = true };
Console.WriteLine(connect != null ? $"Joined the host on port {connect} as {session.Local.playerUsername}."
    : $"Hosting as {session.Local.playerUsername}" + (port != null ? $" on 127.0.0.1:{port}." : "."));

var lines = new BlockingCollection<string>();
new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
// The game keeps running between commands; end of input ends the session.
while (!lines.IsCompleted)
{
    if (lines.TryTake(out string command)) { if (!session.Run(command)) break; }
    else session.Frame();
}
