// Stand-in for the game: Terminal (the console and chat's common part: a table of commands run
// from a typed line), Console and Chat.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
}

public class Console : Terminal
{
}

public class Chat : Terminal
{
}
