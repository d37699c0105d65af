// Reads host events from standard input, one a line (`SECONDS COMMAND [ARGS]`), and prints what the bird does.
using System;
using BirdHost;

Scene scene = new(Console.Out);
string line;

while ((line = Console.ReadLine()) != null && scene.Apply(line))
{
}
