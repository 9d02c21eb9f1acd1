// One game and one plug-in load for the whole test run: Harmony patches are process-wide and the
// config binds static entries. Every test class sits in the "game" collection and starts from a
// plain state: standing, looking ahead, nothing held, no menus, first person.
using System;
using System.IO;
using UnityEngine;
using VikingEyes;
using Xunit;

public sealed class GameFixture
{
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "ve-tests-" + Guid.NewGuid().ToString("N"), "config");

    public GameFixture()
    {
        Host.Start(ConfigFolder);
        Host.Frames(30);
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

[Collection("game")]
public abstract class GameTest
{
    protected static Player Player => Host.Player;
    internal static CameraRig Rig => CameraRig.Instance;

    protected GameTest()
    {
        Game.m_screens.Clear();
        Player.m_states.Clear();
        Player.SetMove(0f, 0f);
        Player.SetLook(0f, 0f);
        Player.m_health = Player.m_maxHealth;
        Game.m_groundHeight = 0f;
        Game.m_waterLevel = null;
        Valheim_Climbing_Mod.ClimbingState.Climbing = Valheim_Climbing_Mod.ClimbingState.Throws = false;
        Run("target clear", "equip none");
        Host.Frames(60);
        if (!Rig.FirstPersonWanted) { Run("key H"); Host.Frames(90); }
    }

    protected static string Run(params string[] lines)
    {
        string output = "";
        foreach (string line in lines) output += Host.Exec(line);
        return output;
    }

    /// <summary>The feel events raised while the lines run.</summary>
    protected static System.Collections.Generic.List<FeelEvent> Events(params string[] lines)
    {
        var events = new System.Collections.Generic.List<FeelEvent>();
        Action<FeelEvent> add = events.Add;
        FeelBus.Raised += add;
        try { Run(lines); }
        finally { FeelBus.Raised -= add; }
        return events;
    }

    internal static FeelLayer Layer(string name) => Rig.Stack.Layers.Find(l => l.Name == name);

    /// <summary>The largest size a layer's output reaches over some frames.</summary>
    internal static float Peak(string layer, int frames, Func<FeelLayer, float> measure)
    {
        float peak = 0f;
        for (int i = 0; i < frames; i++) { Host.Frames(1); peak = Math.Max(peak, measure(Layer(layer))); }
        return peak;
    }

    /// <summary>Sets a setting for the length of a test and puts it back after.</summary>
    protected static IDisposable Setting(string path, string value)
    {
        var entry = Host.Plugin.Config[path.Split('|')[0], path.Split('|')[1]];
        string old = entry.GetSerializedValue();
        entry.SetSerializedValue(value);
        return new Undo(() => entry.SetSerializedValue(old));
    }

    private sealed class Undo : IDisposable
    {
        private readonly Action action;
        public Undo(Action action) { this.action = action; }
        public void Dispose() => action();
    }
}
