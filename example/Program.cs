// The start. BepInEx loads the plug-in inside the game; neither is here, so this program does their
// part and no more: it loads the plug-in, gives the local player the weapon named on the command line
// and a stack of its ammo, holds the primary attack for the seconds given (with "click": clicks it at
// the start and at the end), steps the engine 50 times a second in real time, unloads the plug-in and
// prints what happened.
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Calvezo.MachineArbalest;
using UnityEngine;

var weapon = StandInItems.Create(args.Length > 0 ? args[0] : "");
if (weapon == null)
{
    System.Console.Error.WriteLine("usage: example WEAPON [SECONDS] [click] [ammo=N]; weapons: " + string.Join(", ", StandInItems.Weapons));
    return 1;
}
float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 2f;
bool click = args.Contains("click");
string ammoArg = args.FirstOrDefault(arg => arg.StartsWith("ammo="));
int ammoCount = ammoArg != null ? int.Parse(ammoArg.Substring(5)) : 100;

var plugin = new GameObject("BepInEx_Manager").AddComponent<MachineArbalestPlugin>();
var player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
player.m_rightItem = weapon;
player.m_skillLevels[weapon.m_shared.m_skillType] = 50f;
var ammo = ammoCount > 0 ? StandInItems.Ammo(weapon, ammoCount) : null;
if (ammo != null)
    player.m_inventory.Add(ammo);

int steps = (int)(seconds * 50), shots = 0;
Attack last = null;
var clock = Stopwatch.StartNew();
// Half a second more after the release, for the last volley and reload.
for (int step = 0; step < steps + 25; step++)
{
    bool edge = step == 0 || step == steps;
    player.m_attack = click ? edge : step == 0;
    player.m_attackHold = click ? edge : step < steps;
    Engine.FixedStep();
    Engine.Frame();
    if (player.m_currentAttack != last)
    {
        last = player.m_currentAttack;
        shots++;
    }
    int wait = (step + 1) * 20 - (int)clock.ElapsedMilliseconds;
    if (wait > 0)
        Thread.Sleep(wait);
}
UnityEngine.Object.Destroy(plugin);

System.Console.WriteLine($"{args[0]} {weapon.m_shared.m_name}, {(click ? "clicked on and off over" : "held for")} {seconds} s:");
System.Console.WriteLine($"  shots: {shots}");
System.Console.WriteLine($"  projectiles: {player.m_projectiles.Count}, damage "
    + string.Join(", ", player.m_projectiles.GroupBy(damage => damage).Select(group => $"{group.Key} x{group.Count()}")));
System.Console.WriteLine($"  ammo left: {(ammo == null ? "none" : ammo.m_stack.ToString())}");
System.Console.WriteLine($"  stamina {player.m_stamina:0.##}, eitr {player.m_eitr:0.##}, health {player.m_health:0.##} (of 300, 300, 100)");
System.Console.WriteLine($"  durability {weapon.m_durability:0.##} of 200, pushback {player.m_pushback:0.##}");
System.Console.WriteLine("  messages: " + string.Join(" | ", player.m_messages));
return 0;
