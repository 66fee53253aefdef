// Stand-in for the Windows head: starts the app and runs the commands read from standard input,
// one a line, until the input ends or says quit.
using Tempo.Host;

var data = "tempo-data";
for (int i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--data") data = args[i + 1];

var host = new AppHost(data);
string? line;
while ((line = Console.ReadLine()) is not null)
{
    var output = host.Run(line);
    if (output.Length > 0) Console.Write(output.EndsWith('\n') ? output : output + "\n");
    if (line.Trim() == "quit") break;
}
