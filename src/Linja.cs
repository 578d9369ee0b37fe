global using Microsoft.Xna.Framework.Input;
using Celeste.Mod.Linja;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Celeste.Mod.Entities;
using System.Runtime.CompilerServices;

