// The loader's and the game's part, on the stand-ins of stubs/: starts the plug-in as BepInEx does and plays
// the game and the other players from commands on standard input, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Welvavia.REPO.EnemyInfo;
using Object = UnityEngine.Object;

public sealed class Session : IDisposable
{
    // What another player's compatible plug-in knows of the protocol: its property key and event code.
    public const string Capability = "nm.enemy.hp.v1";
    public const byte Code = 192;
    public const string Usage = "usage: spawn NAME HP X Y Z | hurt VIEW AMOUNT | heal VIEW AMOUNT | wait SECONDS | draw | join host|guest [nm] | receive SEQ view,life,hp,max,dead,damage,name ...";
    public readonly GameObject Loader;
    public readonly Plugin Plugin;
    public readonly Dictionary<int, EnemyHealth> Enemies = new();
    private readonly GameObject world = new("Spiel");
    private string hostToken = "";

    public Session()
    {
        Camera.main = world.AddComponent<Camera>();
        world.AddComponent<EnemyDirector>(); world.AddComponent<RunManager>();
        Loader = new GameObject("BepInEx"); Plugin = Loader.AddComponent<Plugin>();
        Wait(.1f); // the game runs a first frame before anything spawns
    }

    /// <summary>An enemy as the game spawns it; PhotonView ids 1001, 1002, … in spawn order.</summary>
    public EnemyHealth Spawn(string name, int hp, Vector3 at)
    {
        GameObject body = new(name);
        body.transform.position = at;
        EnemyParent parent = body.AddComponent<EnemyParent>(); parent.enemyName = name;
        Enemy enemy = body.AddComponent<Enemy>(); enemy.CenterTransform = body.transform; parent.Enemy = enemy;
        body.AddComponent<Collider>().bounds = new Bounds(at + Vector3.up * .5f, new Vector3(1, 2, 1));
        int view = 1001 + Enemies.Count;
        body.AddComponent<PhotonView>().ViewID = view;
        EnemyHealth health = body.AddComponent<EnemyHealth>(); health.health = hp; enemy.Health = health;
        Enemies[view] = health;
        EnemyDirector.instance.enemiesSpawned.Add(parent);
        health.OnSpawn();
        return health;
    }

    /// <summary>Alone or as host the game's Hurt; as a guest the master's HurtRPC reaching this player.</summary>
    public void Hurt(int view, int amount)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) Enemies[view].Hurt(amount, Vector3.up);
        else Enemies[view].HurtRPC(amount, Vector3.up, new PhotonMessageInfo(PhotonNetwork.MasterClient));
    }

    public void Heal(int view, int amount) => Enemies[view].Heal(amount);

    /// <summary>Frames of 0.1 s; prints each event the plug-in sent.</summary>
    public void Wait(float seconds)
    {
        for (int frame = 0; frame < Math.Round(seconds * 10); frame++)
        {
            int sent = PhotonNetwork.Sent.Count;
            Time.unscaledTime += .1f; Loader.SendMessage("Update");
            foreach (SentEvent e in PhotonNetwork.Sent.Skip(sent))
                if (e.Content is object[] { Length: 6 } data && data[5] is object[] rows)
                    Console.WriteLine($"{Time.unscaledTime:0.0}s sent to actor {string.Join(",", e.Targets)}: seq {data[4]}, {rows.Length} rows{string.Concat(rows.Select(row => " [" + string.Join(",", (object[])row) + "]"))}");
        }
    }

    /// <summary>One repaint; prints each draw.</summary>
    public List<Drawn> Draw()
    {
        GUI.Draws.Clear(); Event.current.type = EventType.Repaint; Loader.SendMessage("OnGUI");
        foreach (Drawn drawn in GUI.Draws) Console.WriteLine($"{drawn.Kind} \"{drawn.Text}\" {drawn.Rect} {drawn.Color}");
        return GUI.Draws.ToList();
    }

    /// <summary>
    /// host: this player is actor 1 and master, and actor 2 runs the plug-in too. guest: this player is actor 2
    /// and the master (actor 1) runs no compatible plug-in; with nm it does. A plug-in announces a token after one frame.
    /// </summary>
    public void Join(bool host, bool nm)
    {
        PhotonNetwork.EnterRoom(host ? 1 : 2, 1, 2);
        Wait(.1f);
        if (host || nm) hostToken = Announce(host ? 2 : 1);
    }

    private static string OwnToken => (string)PhotonNetwork.LocalPlayer.CustomProperties[Capability] ?? "";
    private static string Scope => OwnToken.Contains('|') ? OwnToken[..OwnToken.LastIndexOf('|')] : "";

    /// <summary>Another player's compatible plug-in announces a new token in this player's scope.</summary>
    public static string Announce(int actor)
    {
        string token = Scope + "|" + Guid.NewGuid().ToString("N");
        PhotonNetwork.CurrentRoom.Players[actor].SetCustomProperties(new Hashtable { [Capability] = token });
        return token;
    }

    /// <summary>As a guest, an event from the master to this player's token; each row holds the fields EnemyState.Encode writes.</summary>
    public void Receive(int sequence, params object[] rows)
    {
        object[] data = { Capability, OwnToken, hostToken, Scope, sequence, rows };
        PhotonNetwork.Receive(new EventData { Code = Code, Sender = PhotonNetwork.MasterClient?.ActorNumber ?? 0, CustomData = data });
    }

    public void Dispose()
    {
        Object.Destroy(Loader); Object.Destroy(world);
        foreach (EnemyHealth health in Enemies.Values) Object.Destroy(health.gameObject);
        PhotonNetwork.LeaveRoom(); PhotonNetwork.Sent.Clear(); GUI.Draws.Clear();
    }

    public void Run(TextReader input)
    {
        for (string line; (line = input.ReadLine()) != null;)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            try
            {
                switch (words[0])
                {
                    case "spawn" when words.Length == 6: Spawn(words[1], int.Parse(words[2]), new Vector3(Number(words[3]), Number(words[4]), Number(words[5]))); break;
                    case "hurt" when words.Length == 3: Hurt(int.Parse(words[1]), int.Parse(words[2])); break;
                    case "heal" when words.Length == 3: Heal(int.Parse(words[1]), int.Parse(words[2])); break;
                    case "wait" when words.Length == 2: Wait(Number(words[1])); break;
                    case "draw" when words.Length == 1: Draw(); break;
                    case "join" when words.Length == 2 && words[1] is "host" or "guest": Join(words[1] == "host", false); break;
                    case "join" when words.Length == 3 && words[1] == "guest" && words[2] == "nm": Join(false, true); break;
                    case "receive" when words.Length >= 2: Receive(int.Parse(words[1]), words.Skip(2).Select(Row).ToArray()); break;
                    default: Console.WriteLine(Usage); break;
                }
            }
            catch (Exception error) when (error is FormatException or OverflowException or KeyNotFoundException) { Console.WriteLine(Usage); }
        }
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static object Row(string text)
    {
        string[] f = text.Split(',', 7);
        if (f.Length != 7) throw new FormatException();
        return new object[] { int.Parse(f[0]), int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3]), bool.Parse(f[4]), long.Parse(f[5]), f[6] };
    }

    public static void Main()
    {
        using Session session = new();
        session.Run(Console.In);
    }
}
