/*
 * Drives the game headlessly from text commands. The constructor routes every log sink to one
 * writer and either builds a fresh scene and loads the plugins, or clears the scene of a game
 * already running in this process. Run reads one line at a time and hands it to Execute. Execute
 * strips comments, splits the line into words and dispatches to Command, where each verb creates
 * objects, injects input or prints game state. Time only moves when a command runs PlayerLoop
 * frames, so the order of commands in a script is also the order of game time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using InControl;
using Photon.Pun;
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
        /// <summary>
        /// Every log line, exception report and command result goes to this writer, so a script's
        /// output reads as one transcript.
        /// </summary>
        private readonly TextWriter output;
        /// <summary>
        /// Pads created for players who can't have the keyboard; the count gives each new pad its
        /// number, as in "Gamepad 2".
        /// </summary>
        private readonly List<InputDevice> pads = new List<InputDevice>();
        /// <summary>
        /// Only one local player gets keyboard and mouse: the first one created with a local or
        /// unset actor.
        /// </summary>
        private bool keyboardTaken;
        /// <summary>
        /// Holds the relay server started by "room create" so the session keeps a reference to it
        /// after the command returns.
        /// </summary>
        private RelayServer server;

        /// <summary>
        /// The sinks are set before anything else runs, so plugin load messages and exceptions
        /// thrown during the first frame already reach the output.
        /// </summary>
        public Session(TextWriter output, string gameFolder)
        {
            this.output = output;
            ManualLogSource.Sink = line => output.WriteLine(line);
            UnityEngine.Debug.Sink = line => output.WriteLine(line);
            // An exception inside a frame is printed as its type name and message instead of
            // stopping the session, so the next command still runs.
            PlayerLoop.ExceptionHandler = e => output.WriteLine("Exception: " + e.GetType().Name + ": " + e.Message);
            if (Chainloader.ManagerObject != null)
            {
                // The game is already running in this process: the new session starts on an empty map.
                foreach (Player p in PlayerManager.instance.players) UnityEngine.Object.Destroy(p.gameObject);
                PlayerManager.instance.players.Clear();
                CardBarHandler.instance.ResetCardBards();
                // Every BoxCollider2D is removed, not just the ones made by "box" commands, so no
                // geometry from an earlier session is left on the map.
                foreach (BoxCollider2D box in Resources.FindObjectsOfTypeAll<BoxCollider2D>()) UnityEngine.Object.Destroy(box.gameObject);
                // Only bullets active in the hierarchy are destroyed; inactive ones found this way
                // may be prefabs or pooled objects the game still needs.
                foreach (ProjectileHit bullet in Resources.FindObjectsOfTypeAll<ProjectileHit>()) if (bullet.gameObject.activeInHierarchy) UnityEngine.Object.Destroy(bullet.gameObject);
                // Destroy only takes effect at the end of a frame, so one frame runs to make the
                // cleared map real before the first command.
                PlayerLoop.RunFrame();
                return;
            }
            // The camera sits at z = -10 looking at the z = 0 plane where players and boxes are
            // placed, which "mouse" needs for its world-to-screen conversion.
            GameObject cam = new GameObject("Main Camera", typeof(Camera));
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0f, 0f, -10f);
            cam.AddComponent<MainCam>();
            // One object carries all the game's singleton managers, so the plugins find their
            // instances once they load.
            new GameObject("Game", typeof(TimeHandler), typeof(PlayerManager), typeof(CardChoice), typeof(CardBarHandler),
                typeof(GameManager), typeof(DynamicParticles), typeof(GamefeelManager));
            // Loads the plugins from the game folder along with the two given assemblies, then
            // runs one frame so their Awake and Start have run before any command.
            Chainloader.LoadPlugins(gameFolder, typeof(Unbound).Assembly, typeof(Plugin).Assembly);
            PlayerLoop.RunFrame();
        }

        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null) Execute(line);
        }

        /// <summary>
        /// Text after '#' is a comment, and blank or comment-only lines do nothing. For example,
        /// "wait 2 # settle" runs "wait" with the single argument "2".
        /// </summary>
        public void Execute(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            // A null separator array splits on any whitespace, so tabs and repeated spaces between
            // words are fine.
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            // Errors in one line are printed and the script goes on. A bad number or an unknown
            // key or enum name raises Format or ArgumentException, and a missing argument raises
            // IndexOutOfRangeException from reading past the end of w.
            try
            {
                if (!Command(w[0].ToLowerInvariant(), w)) output.WriteLine("error: unknown command '" + w[0] + "'");
            }
            catch (CommandError e) { output.WriteLine("error: " + e.Message); }
            catch (Exception e) when (e is FormatException || e is ArgumentException) { output.WriteLine("error: can't read '" + line.Trim() + "'"); }
            catch (IndexOutOfRangeException) { output.WriteLine("error: '" + w[0] + "' needs more arguments"); }
        }

        private sealed class CommandError : Exception
        {
            public CommandError(string message) : base(message) { }
        }

        /// <summary>
        /// Returns false only for an unknown verb; every known verb either returns true or throws.
        /// w[0] is the verb as typed, so arguments start at w[1].
        /// </summary>
        private bool Command(string verb, string[] w)
        {
            switch (verb)
            {
                case "player":
                    {
                        // Unless "team" is given, each new player gets a team equal to the number
                        // of players so far, so the third player joins team 2 and everyone starts
                        // on a separate team.
                        int team = PlayerManager.instance.players.Count, actor = 0;
                        // Options follow the X and Y position as name and value pairs, read two
                        // words at a time from w[3].
                        for (int i = 3; i + 1 < w.Length; i += 2)
                        {
                            if (w[i] == "team") team = Int(w[i + 1]);
                            else if (w[i] == "actor") actor = Int(w[i + 1]);
                            else throw new CommandError("player X Y [team T] [actor N]");
                        }
                        // A player is local when no actor is given, when there is no Photon local
                        // player yet, or when the actor matches the local actor number.
                        bool mine = actor == 0 || PhotonNetwork.LocalPlayer == null || actor == PhotonNetwork.LocalPlayer.ActorNumber;
                        InputDevice pad = null;
                        // Remote players and every local player after the first get a fresh pad
                        // device; the first local player takes the keyboard, which is recorded by
                        // the else branch.
                        if (!mine || keyboardTaken) { pad = new InputDevice { Name = "Gamepad " + (pads.Count + 1) }; pads.Add(pad); }
                        else keyboardTaken = true;
                        Player p = PlayerAssigner.CreatePlayer(new Vector2(Num(w[1]), Num(w[2])), team, pad, actor);
                        // The printed suffix tells how the player is controlled: the remote actor,
                        // keyboard and mouse, or the pad's name.
                        output.WriteLine("player " + p.playerID + " joins team " + p.teamID + (!mine ? " (actor " + actor + ")" : pad == null ? " (keyboard and mouse)" : " (" + pad.Name + ")"));
                        return true;
                    }
                case "room":
                    {
                        int port = Int(w[2]);
                        // "create" starts a relay server and uses the port it reports, then joins
                        // it like "join" does. Any other word than these two is rejected.
                        if (w[1] == "create") port = (server = new RelayServer(port)).Port;
                        else if (w[1] != "join") throw new CommandError("room create PORT or room join PORT [HOST]");
                        RelayConnection connection = null;
                        // Connection attempts retry every 100 ms while the socket is refused, so a
                        // client started before its host waits up to about 30 seconds.
                        for (int attempt = 0; connection == null; attempt++)
                        {
                            try { connection = new RelayConnection(w.Length > 3 ? w[3] : "localhost", port); }
                            catch (System.Net.Sockets.SocketException) when (attempt < 300) { System.Threading.Thread.Sleep(100); }
                        }
                        PhotonNetwork.JoinRoom(connection);
                        // After joining, the line reports the actor number the connection got and
                        // whether this process is now the master client.
                        output.WriteLine("in room at port " + port + " as actor " + connection.LocalActor + (PhotonNetwork.IsMasterClient ? " (master client)" : ""));
                        return true;
                    }
                // "box X Y W H" places a static collider centred at X, Y with width W and height
                // H.
                case "box":
                    {
                        GameObject box = new GameObject("Box", typeof(BoxCollider2D));
                        box.transform.position = new Vector3(Num(w[1]), Num(w[2]), 0f);
                        box.GetComponent<BoxCollider2D>().size = new Vector2(Num(w[3]), Num(w[4]));
                        // Adding "prop" gives the box a dynamic Rigidbody2D, so it falls and can
                        // be pushed instead of staying fixed.
                        if (w.Length > 5 && w[5] == "prop") box.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Dynamic;
                        return true;
                    }
                case "pick":
                    {
                        Player p = PlayerArg(w[1]);
                        // Everything after the player id is the card title, so names with spaces
                        // need no quotes. It is matched without regard to case against the cards
                        // CardChoice knows.
                        string title = string.Join(" ", w.Skip(2));
                        CardInfo card = CardChoice.instance.cards.FirstOrDefault(c => string.Equals(c.cardName, title, StringComparison.OrdinalIgnoreCase));
                        if (card == null) throw new CommandError("no card '" + title + "'");
                        // Success is judged by whether the player's card list grew, because Pick
                        // can decline a card without telling the caller.
                        int before = p.data.currentCards.Count;
                        CardChoice.instance.Pick(card, p);
                        output.WriteLine(p.data.currentCards.Count > before ? "player " + p.playerID + " picks " + card.cardName : "player " + p.playerID + " can't take " + card.cardName);
                        return true;
                    }
                case "draw":
                    {
                        Player p = PlayerArg(w[1]);
                        // A pick is started for the player so that SpawnUniqueCard offers cards as
                        // it would to that player, and EndPick closes it after the loop.
                        CardChoice.instance.StartPick(p.playerID, PickerType.Player);
                        for (int i = Int(w[2]); i > 0; i--)
                        {
                            // A null result means no card is left to offer; the loop stops early
                            // and reports it.
                            GameObject shown = CardChoice.instance.SpawnUniqueCard(Vector3.zero, Quaternion.identity);
                            if (shown == null) { output.WriteLine("player " + p.playerID + " draws nothing: no card can be offered"); break; }
                            // One frame runs so the spawned card can fill in its name, stats and
                            // art before they are read.
                            PlayerLoop.RunFrame();
                            CardInfoDisplayer display = shown.GetComponentInChildren<CardInfoDisplayer>();
                            // Art size is the vertex count of every UI graphic on the card except
                            // text, so a card whose only graphics are text reports "no art".
                            int art = shown.GetComponentsInChildren<Graphic>().Where(g => !(g is TMPro.TMP_Text)).Sum(g => g.vertexCount);
                            output.WriteLine("player " + p.playerID + " draws " + display.nameText.text + " (" + shown.GetComponent<CardInfo>().rarity + "), "
                                + (art > 0 ? "art " + art + " vertices" : "no art"));
                            // Only the grid's direct children named "Stat" are stat rows; each
                            // prints its first text (the label), its second text (the value) and,
                            // when the value auto-sizes, its size range and whether it wraps.
                            foreach (Transform row in Enumerable.Range(0, display.grid.transform.childCount).Select(display.grid.transform.GetChild).Where(t => t.name == "Stat"))
                            {
                                TMPro.TextMeshProUGUI[] t = row.GetComponentsInChildren<TMPro.TextMeshProUGUI>();
                                output.WriteLine("  " + t[0].text + " " + t[1].text + (t[1].enableAutoSizing ? "  (auto-size " + F(t[1].fontSizeMin) + "-" + F(t[1].fontSizeMax) + (t[1].enableWordWrapping ? ")" : ", no wrap)") : ""));
                            }
                            // Each shown card is destroyed after it is printed, so drawing N cards
                            // never leaves N cards on screen.
                            UnityEngine.Object.Destroy(shown);
                        }
                        CardChoice.instance.EndPick();
                        PlayerLoop.RunFrame();
                        return true;
                    }
                // "hit A B DAMAGE" hits player B with A's bullet without any flight, which tests
                // hit effects with an exact damage value.
                case "hit":
                    {
                        Player a = PlayerArg(w[1]), b = PlayerArg(w[2]);
                        Gun gun = a.data.weaponHandler.gun;
                        // The bullet is a copy of the first projectile of A's gun, spawned right
                        // on B's position.
                        GameObject bullet = UnityEngine.Object.Instantiate(gun.projectiles[0].objectToSpawn, b.transform.position, Quaternion.identity);
                        bullet.SetActive(true);
                        ProjectileHit projectile = bullet.GetComponent<ProjectileHit>();
                        projectile.damage = Num(w[3]);
                        projectile.ownPlayer = a;
                        projectile.ownWeapon = gun.gameObject;
                        // Hit is called directly with B's main collider, an upward normal and B's
                        // position as the contact point.
                        projectile.Hit(new HitInfo { collider = b.data.mainCol, point = b.transform.position, normal = Vector2.up, transform = b.transform });
                        return true;
                    }
                case "shoot":
                    {
                        Player p = PlayerArg(w[1]);
                        // The aim is the direction from the player to the target point,
                        // normalized, so only the direction of X and Y matters and not the
                        // distance.
                        Vector2 aim = new Vector2(Num(w[2]), Num(w[3])) - (Vector2)p.transform.position;
                        p.data.aimDirection = aim.normalized;
                        // Attack reports whether the gun fired at all, so an empty or reloading
                        // gun prints "doesn't fire".
                        bool fired = p.data.weaponHandler.gun.Attack(0f, false, 1f, 1f, true);
                        output.WriteLine(fired ? "player " + p.playerID + " shoots" : "player " + p.playerID + "'s gun doesn't fire");
                        return true;
                    }
                case "block":
                    {
                        Player p = PlayerArg(w[1]);
                        // Block success is read from the change in the blocks counter, since
                        // TryBlock returns nothing.
                        int before = p.data.block.blocks;
                        p.data.block.TryBlock();
                        output.WriteLine(p.data.block.blocks > before ? "player " + p.playerID + " blocks" : "player " + p.playerID + " can't block");
                        return true;
                    }
                case "key":
                    // The key name is parsed without regard to case into a Unity KeyCode, and one
                    // frame runs so the game sees the tap.
                    Input.Tap(Enum.Parse<KeyCode>(w[1], true));
                    PlayerLoop.RunFrame();
                    return true;
                case "mouse":
                    {
                        Camera cam = Camera.main;
                        // The world point on the z = 0 plane is turned into screen pixels with the
                        // main camera, because the game reads the mouse in screen space.
                        Vector3 screen = cam.WorldToScreenPoint(new Vector3(Num(w[1]), Num(w[2]), 0f));
                        Input.mousePosition = new Vector3(screen.x, screen.y, 0f);
                        return true;
                    }
                case "click":
                    // Only "left" and "right" are accepted, as Mouse0 and Mouse1. Like "key", one
                    // frame runs so the click is seen.
                    Input.Tap(w[1] == "right" ? KeyCode.Mouse1 : w[1] == "left" ? KeyCode.Mouse0 : throw new CommandError("click left or right"));
                    PlayerLoop.RunFrame();
                    return true;
                case "fire":
                    // The fire action stays held at "on" until a later "fire ... off", which lets
                    // automatic guns fire across a "wait".
                    PlayerArg(w[1]).data.playerActions.Fire.Set(w[2] == "on" ? 1f : 0f);
                    return true;
                case "pad":
                    {
                        Player p = PlayerArg(w[1]);
                        // Only players created with a pad have a device; for the keyboard player
                        // this is an error.
                        InputDevice device = p.data.playerActions.Device ?? throw new CommandError("player " + p.playerID + " plays with keyboard and mouse");
                        InputControl control = device.GetControl(Enum.Parse<InputControlType>(w[2], true));
                        // With a value the control is left at that value, as for a held stick;
                        // without one it is pressed for one frame and released.
                        if (w.Length > 3) { control.Set(Num(w[3])); return true; }
                        control.Set(1f);
                        PlayerLoop.RunFrame();
                        control.Set(0f);
                        return true;
                    }
                case "wait":
                    // Outside a room, time just runs as fast as the frames can be computed.
                    if (!PhotonNetwork.InRoom) { PlayerLoop.Run(Num(w[1])); return true; }
                    // In a room the frames keep step with the wall clock, so both clients' time passes together.
                    System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                    // For example, if a frame lasts 1/60 s, "wait 0.5" runs 30 frames; frame 10 is
                    // due at about 167 ms and sleeps only if the clock hasn't reached that yet.
                    for (int frame = 1; frame <= Mathf.RoundToInt(Num(w[1]) / PlayerLoop.FrameDuration); frame++)
                    {
                        PlayerLoop.RunFrame();
                        // A frame that runs late gives a negative value and no sleep, so slow
                        // frames are caught up rather than stretching the wait.
                        int ahead = (int)(frame * PlayerLoop.FrameDuration * 1000f - clock.ElapsedMilliseconds);
                        if (ahead > 0) System.Threading.Thread.Sleep(ahead);
                    }
                    return true;
                case "hook":
                    // A zero count from TriggerHook is reported as an unknown hook.
                    if (GameModeManager.TriggerHook(w[1]) == 0) throw new CommandError("no hook '" + w[1] + "'");
                    output.WriteLine("hook " + w[1]);
                    return true;
                case "status":
                    Status();
                    return true;
                case "menu":
                    Menu(w);
                    return true;
                case "config":
                    // Prints the mod's config file as it is on disk, so a settings change made
                    // with "menu" can be checked after it is written.
                    output.Write(File.ReadAllText(Chainloader.PluginInfos[Plugin.Id].Config.ConfigFilePath));
                    return true;
            }
            return false;
        }

        /// <summary>The mod's settings page: open it and list its items, or operate one of them.</summary>
        private void Menu(string[] w)
        {
            // Uses the first menu Unbound has registered, whichever that is.
            string name = Unbound.Menus.First();
            // "close" only closes; every other form opens the menu, optionally operates it, then
            // lists it.
            if (w.Length > 1 && w[1] == "close") { Unbound.CloseMenu(name); return; }
            GameObject menu = Unbound.OpenMenu(name);
            if (w.Length > 1)
            {
                // Each action hits the first control of that kind anywhere under the menu, so with
                // several sliders only the first is reachable.
                if (w[1] == "slider") menu.GetComponentInChildren<Slider>().value = Num(w[2]);
                else if (w[1] == "toggle") menu.GetComponentInChildren<Toggle>().isOn = w[2] == "on";
                else if (w[1] == "button") menu.GetComponentInChildren<Button>().onClick.Invoke();
                else throw new CommandError("menu slider V, menu toggle on|off, menu button or menu close");
            }
            output.WriteLine("menu " + name);
            // Each direct child of the menu is one item; its label has line breaks shown as " / ",
            // with a tag naming a slider and its value, a toggle and its state, or a button.
            for (int i = 0; i < menu.transform.childCount; i++)
            {
                GameObject item = menu.transform.GetChild(i).gameObject;
                string label = item.GetComponentInChildren<TMPro.TextMeshProUGUI>().text.Replace("\n", " / ");
                Slider slider = item.GetComponent<Slider>();
                Toggle toggle = item.GetComponent<Toggle>();
                output.WriteLine("  " + (slider != null ? "[slider " + F(slider.value) + "] " : toggle != null ? "[toggle " + (toggle.isOn ? "on" : "off") + "] " : item.GetComponent<Button>() != null ? "[button] " : "") + label);
            }
        }

        private Player PlayerArg(string text)
        {
            int id = Int(text);
            // Looks a player up by playerID, not by list position, and skips destroyed entries, so
            // ids stay right after players are removed.
            Player p = PlayerManager.instance.players.FirstOrDefault(x => x != null && x.playerID == id);
            return p ?? throw new CommandError("no player " + text);
        }

        /// <summary>
        /// Numbers always use '.' as the decimal point whatever the machine's culture, so scripts
        /// read the same everywhere.
        /// </summary>
        private static float Num(string text) { return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture); }
        private static int Int(string text) { return int.Parse(text, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rounds to two places; adding 0.0 turns a negative zero into a positive one, so
        /// F(-0.001f) prints "0.00" and not "-0.00".
        /// </summary>
        private static string F(float v) { return (Math.Round(v, 2) + 0.0).ToString("0.00", CultureInfo.InvariantCulture); }
        private static string V(Vector2 v) { return "(" + F(v.x) + ", " + F(v.y) + ")"; }

        private void Status()
        {
            output.WriteLine("t=" + F(Time.unscaledTime) + "s  time scale " + F(Time.timeScale));
            foreach (Player p in PlayerManager.instance.players)
            {
                CharacterData d = p.data;
                // A player is dead, respawning or alive, in that order of precedence; the other
                // notes are added only when they apply.
                List<string> notes = new List<string> { d.dead ? "dead" : d.healthHandler.isRespawning ? "respawning" : "alive" };
                if (d.isSilenced) notes.Add("silenced");
                // "hidden" means every renderer under the player, inactive ones included, is
                // disabled, so one visible part is enough to leave it out.
                if (d.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled)) notes.Add("hidden");
                // Size is listed only when the x scale is off from 1 by more than 0.001, so
                // rounding noise doesn't show up.
                if (Mathf.Abs(p.transform.localScale.x - 1f) > 0.001f) notes.Add("size " + F(p.transform.localScale.x));
                HealthBar bar = d.GetComponentInChildren<HealthBar>(true);
                // The "gold frame" note depends only on whether the health bar's hp object has an
                // Outline component.
                if (bar != null && bar.hp.GetComponent<Outline>() != null) notes.Add("gold frame");
                output.WriteLine("player " + p.playerID + " team " + p.teamID + ": health " + F(d.health) + "/" + F(d.maxHealth)
                    + " at " + V(p.transform.position) + " velocity " + V(d.playerVel.velocity) + " " + string.Join(", ", notes));
                // The card bar line shows what the bar displays for that player, which can differ
                // from the player's card list.
                IReadOnlyList<string> cards = CardBarHandler.instance.Shown(p.playerID);
                output.WriteLine("player " + p.playerID + " card bar: " + (cards.Count == 0 ? "none" : string.Join(", ", cards)));
            }
            // HUD rows print only when the object with this exact name exists; active rows are
            // ordered by anchored y, lowest first.
            GameObject hud = GameObject.Find("Kestrel's ultimate HUD");
            if (hud != null)
                foreach (Transform row in Enumerable.Range(0, hud.transform.childCount).Select(hud.transform.GetChild)
                    .Where(t => t.gameObject.activeInHierarchy).OrderBy(t => ((RectTransform)t).anchoredPosition.y))
                    output.WriteLine("HUD: " + string.Join(" | ", row.GetComponentsInChildren<Text>().Select(t => t.text)));
            System.Reflection.Assembly mod = typeof(Plugin).Assembly;
            // Effects are active world-space canvases, other than health bars, that hold a
            // MonoBehaviour from the mod's assembly; each is listed by its object name.
            string[] effects = Resources.FindObjectsOfTypeAll<Canvas>()
                .Where(c => c.isActiveAndEnabled && c.renderMode == RenderMode.WorldSpace && c.GetComponent<HealthBar>() == null
                    && c.GetComponentsInChildren<MonoBehaviour>().Any(m => m.GetType().Assembly == mod))
                .Select(c => c.gameObject.name).ToArray();
            output.WriteLine("effects: " + (effects.Length == 0 ? "none" : string.Join(", ", effects)));
        }
    }
}
