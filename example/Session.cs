using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using InControl;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio.Example
{
    /// <summary>
    /// Plays the host's part: builds the game's scene, has BepInEx load the plugins, runs the game
    /// in frames of 1/60 s and turns typed commands into what the players' hands and the game do.
    /// </summary>
    public sealed class Session
    {
        private readonly TextWriter output;
        private readonly List<InputDevice> pads = new List<InputDevice>();

        public Session(TextWriter output, string gameFolder)
        {
            this.output = output;
            ManualLogSource.Sink = line => output.WriteLine(line);
            UnityEngine.Debug.Sink = line => output.WriteLine(line);
            PlayerLoop.ExceptionHandler = e => output.WriteLine("Exception: " + e.GetType().Name + ": " + e.Message);
            if (Chainloader.ManagerObject != null)
            {
                // The game is already running in this process: the new session starts on an empty map.
                foreach (Player p in PlayerManager.instance.players) UnityEngine.Object.Destroy(p.gameObject);
                PlayerManager.instance.players.Clear();
                foreach (BoxCollider2D box in Resources.FindObjectsOfTypeAll<BoxCollider2D>()) UnityEngine.Object.Destroy(box.gameObject);
                PlayerLoop.RunFrame();
                return;
            }
            GameObject cam = new GameObject("Main Camera", typeof(Camera));
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0f, 0f, -10f);
            cam.AddComponent<MainCam>();
            new GameObject("Game", typeof(TimeHandler), typeof(PlayerManager), typeof(CardChoice), typeof(CardBarHandler),
                typeof(GameManager), typeof(DynamicParticles), typeof(GamefeelManager));
            Chainloader.LoadPlugins(gameFolder, typeof(Unbound).Assembly, typeof(Plugin).Assembly);
            PlayerLoop.RunFrame();
        }

        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null) Execute(line);
        }

        public void Execute(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            try
            {
                if (!Command(w[0].ToLowerInvariant(), w)) output.WriteLine("error: unknown command '" + w[0] + "'");
            }
            catch (CommandError e) { output.WriteLine("error: " + e.Message); }
            catch (FormatException) { output.WriteLine("error: can't read '" + line.Trim() + "'"); }
            catch (IndexOutOfRangeException) { output.WriteLine("error: '" + w[0] + "' needs more arguments"); }
        }

        private sealed class CommandError : Exception
        {
            public CommandError(string message) : base(message) { }
        }

        private bool Command(string verb, string[] w)
        {
            switch (verb)
            {
                case "player":
                    {
                        int team = w.Length > 4 && w[3] == "team" ? Int(w[4]) : PlayerManager.instance.players.Count;
                        InputDevice pad = null;
                        if (PlayerManager.instance.players.Count > 0) { pad = new InputDevice { Name = "Gamepad " + (pads.Count + 1) }; pads.Add(pad); }
                        Player p = PlayerAssigner.CreatePlayer(new Vector2(Num(w[1]), Num(w[2])), team, pad);
                        output.WriteLine("player " + p.playerID + " joins team " + p.teamID + (pad == null ? " (keyboard and mouse)" : " (" + pad.Name + ")"));
                        return true;
                    }
                case "box":
                    {
                        GameObject box = new GameObject("Box", typeof(BoxCollider2D));
                        box.transform.position = new Vector3(Num(w[1]), Num(w[2]), 0f);
                        box.GetComponent<BoxCollider2D>().size = new Vector2(Num(w[3]), Num(w[4]));
                        if (w.Length > 5 && w[5] == "prop") box.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Dynamic;
                        return true;
                    }
                case "pick":
                    {
                        Player p = PlayerArg(w[1]);
                        string title = string.Join(" ", w.Skip(2));
                        CardInfo card = CardChoice.instance.cards.FirstOrDefault(c => string.Equals(c.cardName, title, StringComparison.OrdinalIgnoreCase));
                        if (card == null) throw new CommandError("no card '" + title + "'");
                        int before = p.data.currentCards.Count;
                        CardChoice.instance.Pick(card, p);
                        output.WriteLine(p.data.currentCards.Count > before ? "player " + p.playerID + " picks " + card.cardName : "player " + p.playerID + " can't take " + card.cardName);
                        return true;
                    }
                case "hit":
                    {
                        Player a = PlayerArg(w[1]), b = PlayerArg(w[2]);
                        Gun gun = a.data.weaponHandler.gun;
                        GameObject bullet = UnityEngine.Object.Instantiate(gun.projectiles[0].objectToSpawn, b.transform.position, Quaternion.identity);
                        bullet.SetActive(true);
                        ProjectileHit projectile = bullet.GetComponent<ProjectileHit>();
                        projectile.damage = Num(w[3]);
                        projectile.ownPlayer = a;
                        projectile.ownWeapon = gun.gameObject;
                        projectile.Hit(new HitInfo { collider = b.data.mainCol, point = b.transform.position, normal = Vector2.up, transform = b.transform });
                        return true;
                    }
                case "shoot":
                    {
                        Player p = PlayerArg(w[1]);
                        Vector2 aim = new Vector2(Num(w[2]), Num(w[3])) - (Vector2)p.transform.position;
                        p.data.aimDirection = aim.normalized;
                        bool fired = p.data.weaponHandler.gun.Attack(0f, false, 1f, 1f, true);
                        output.WriteLine(fired ? "player " + p.playerID + " shoots" : "player " + p.playerID + "'s gun doesn't fire");
                        return true;
                    }
                case "block":
                    {
                        Player p = PlayerArg(w[1]);
                        int before = p.data.block.blocks;
                        p.data.block.TryBlock();
                        output.WriteLine(p.data.block.blocks > before ? "player " + p.playerID + " blocks" : "player " + p.playerID + " can't block");
                        return true;
                    }
                case "key":
                    Input.Tap(Enum.Parse<KeyCode>(w[1], true));
                    PlayerLoop.RunFrame();
                    return true;
                case "mouse":
                    {
                        Camera cam = Camera.main;
                        Vector3 screen = cam.WorldToScreenPoint(new Vector3(Num(w[1]), Num(w[2]), 0f));
                        Input.mousePosition = new Vector3(screen.x, screen.y, 0f);
                        return true;
                    }
                case "click":
                    Input.Tap(w[1] == "right" ? KeyCode.Mouse1 : w[1] == "left" ? KeyCode.Mouse0 : throw new CommandError("click left or right"));
                    PlayerLoop.RunFrame();
                    return true;
                case "fire":
                    PlayerArg(w[1]).data.playerActions.Fire.Set(w[2] == "on" ? 1f : 0f);
                    return true;
                case "pad":
                    {
                        Player p = PlayerArg(w[1]);
                        InputDevice device = p.data.playerActions.Device ?? throw new CommandError("player " + p.playerID + " plays with keyboard and mouse");
                        InputControl control = device.GetControl(Enum.Parse<InputControlType>(w[2], true));
                        if (w.Length > 3) { control.Set(Num(w[3])); return true; }
                        control.Set(1f);
                        PlayerLoop.RunFrame();
                        control.Set(0f);
                        return true;
                    }
                case "wait":
                    PlayerLoop.Run(Num(w[1]));
                    return true;
                case "hook":
                    if (GameModeManager.TriggerHook(w[1]) == 0) throw new CommandError("no hook '" + w[1] + "'");
                    output.WriteLine("hook " + w[1]);
                    return true;
                case "status":
                    Status();
                    return true;
            }
            return false;
        }

        private Player PlayerArg(string text)
        {
            int id = Int(text);
            Player p = PlayerManager.instance.players.FirstOrDefault(x => x != null && x.playerID == id);
            return p ?? throw new CommandError("no player " + text);
        }

        private static float Num(string text) { return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture); }
        private static int Int(string text) { return int.Parse(text, CultureInfo.InvariantCulture); }
        private static string F(float v) { return (Math.Round(v, 2) + 0.0).ToString("0.00", CultureInfo.InvariantCulture); }
        private static string V(Vector2 v) { return "(" + F(v.x) + ", " + F(v.y) + ")"; }

        private void Status()
        {
            output.WriteLine("t=" + F(Time.unscaledTime) + "s  time scale " + F(Time.timeScale));
            foreach (Player p in PlayerManager.instance.players)
            {
                CharacterData d = p.data;
                List<string> notes = new List<string> { d.dead ? "dead" : d.healthHandler.isRespawning ? "respawning" : "alive" };
                if (d.isSilenced) notes.Add("silenced");
                if (d.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled)) notes.Add("hidden");
                if (Mathf.Abs(p.transform.localScale.x - 1f) > 0.001f) notes.Add("size " + F(p.transform.localScale.x));
                HealthBar bar = d.GetComponentInChildren<HealthBar>(true);
                if (bar != null && bar.hp.GetComponent<Outline>() != null) notes.Add("gold frame");
                output.WriteLine("player " + p.playerID + " team " + p.teamID + ": health " + F(d.health) + "/" + F(d.maxHealth)
                    + " at " + V(p.transform.position) + " velocity " + V(d.playerVel.velocity) + " " + string.Join(", ", notes));
            }
            GameObject hud = GameObject.Find("Kestrel's ultimate HUD");
            if (hud != null)
                foreach (Transform row in Enumerable.Range(0, hud.transform.childCount).Select(hud.transform.GetChild)
                    .Where(t => t.gameObject.activeInHierarchy).OrderBy(t => ((RectTransform)t).anchoredPosition.y))
                    output.WriteLine("HUD: " + string.Join(" | ", row.GetComponentsInChildren<Text>().Select(t => t.text)));
            System.Reflection.Assembly mod = typeof(Plugin).Assembly;
            string[] effects = Resources.FindObjectsOfTypeAll<Canvas>()
                .Where(c => c.isActiveAndEnabled && c.renderMode == RenderMode.WorldSpace && c.GetComponent<HealthBar>() == null
                    && c.GetComponentsInChildren<MonoBehaviour>().Any(m => m.GetType().Assembly == mod))
                .Select(c => c.gameObject.name).ToArray();
            output.WriteLine("effects: " + (effects.Length == 0 ? "none" : string.Join(", ", effects)));
        }
    }
}
