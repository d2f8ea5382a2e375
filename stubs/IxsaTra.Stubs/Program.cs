/*
 * Starts one of the stand-ins for the servers the launcher talks to, on 127.0.0.1:
 *   publisher --port 5080 --root example        stand-in for the release publisher
 *   accounts --port 5081 --admins a@x,b@y       stand-in for the account service
 */
using IxsaTra.Stubs;

string Option(string name, string fallback) => Array.IndexOf(args, "--" + name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
var port = int.Parse(Option("port", args.FirstOrDefault() == "accounts" ? "5081" : "5080"));
var app = args.FirstOrDefault() switch
{
    "publisher" => Publisher.Create(Path.GetFullPath(Option("root", "example")), port),
    "accounts" => Accounts.Create(Option("admins", "").Split(',', StringSplitOptions.RemoveEmptyEntries), port, TimeSpan.FromSeconds(int.Parse(Option("expires", "300")))),
    _ => null
};
if (app == null) { Console.Error.WriteLine("usage: publisher [--port N] [--root DIR] | accounts [--port N] [--admins E-MAILS] [--expires SECONDS]"); return 2; }
await app.RunAsync();
return 0;
