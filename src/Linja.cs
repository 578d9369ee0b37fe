global using Microsoft.Xna.Framework.Input;
using Celeste.Mod.Linja;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Celeste.Editor;
using MonoMod.RuntimeDetour;
using MonoMod.Cil;
using Celeste.Mod.Entities;
using System.Runtime.CompilerServices;
using Celeste.Mod.UI;
using Celeste.Mod.Helpers;

using Mono.Cecil.Cil;
