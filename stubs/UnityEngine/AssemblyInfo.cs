// Stand-in for the Unity engine: lets the stand-in player program reach the engine's internals.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Player")]
