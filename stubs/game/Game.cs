// Stand-in for the game (game.exe): writes the arguments it was started with, one a line, to
// game-started.txt in its working folder, and exits.
class Game { static void Main(string[] args) { System.IO.File.WriteAllLines("game-started.txt", args); } }
