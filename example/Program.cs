// The example host: starts the game with the plugin, then runs one command a line from standard input.
Host.Start();
string line;
while ((line = System.Console.ReadLine()) != null) {
  System.Console.WriteLine("> " + line);
  if (!Host.Run(line)) return;
}
Host.Run("quit");
