// The host's part, which the Unity editor and player do in the real game: lays out the play scene (blank
// placeholder art), starts a level, and plays it with typed clicks, printing the screen as text.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public static class Program
{
    /// <summary>
    /// Index is a tile's col_id, so 0 to 6 name the values 1 to 7 and 7 names the X tile; print
    /// looks tile faces up here and the sprite arrays below follow the same order.
    /// </summary>
    static readonly string[] values = { "1", "2", "3", "4", "5", "6", "7", "X" };

    /// <summary>
    /// Builds bare sprites named after the given strings, in the given order, so a component that
    /// picks a sprite by index gets the name at that index.
    /// </summary>
    static Sprite[] sprites(params string[] names)
    {
        return names.Select(n => new Sprite { name = n }).ToArray();
    }

    /// <summary>
    /// A collider is added only when radius is above zero, and only objects with a CircleCollider2D
    /// can be clicked here; T is added last, so its Awake already finds the sprite and collider.
    /// </summary>
    static T part<T>(string name, string sprite = null, float radius = 0) where T : Component, new()
    {
        GameObject g = new GameObject(name);
        if (sprite != null)
            g.AddComponent<SpriteRenderer>().sprite = new Sprite { name = sprite };
        if (radius > 0)
            g.AddComponent<CircleCollider2D>().radius = radius;
        return g.AddComponent<T>();
    }

    /// <summary>
    /// The cage starts hidden; Tile.setup shows it on a locked tile, and print reads its activeSelf
    /// to mark a caged cell with #.
    /// </summary>
    static GameObject cage(Component c)
    {
        GameObject g = new GameObject("Cage");
        g.AddComponent<SpriteRenderer>().sprite = new Sprite { name = "cage" };
        g.transform.SetParent(c.transform);
        g.SetActive(false);
        return g;
    }

    static Text text(Component parent, string name)
    {
        Text t = part<Text>(name);
        t.transform.SetParent(parent.transform);
        return t;
    }

    /// <summary>
    /// The play scene as the editor holds it; its PlayController starts on the next frame.
    /// </summary>
    public static PlayController scene()
    {
        // new_scene keeps objects under DontDestroyOnLoad, so the audio manager from an earlier
        // scene survives and the check below keeps a second one from being made.
        Host.new_scene();
        // A size of 9.6 puts 19.2 world units over the screen height, which is the figure click
        // uses to turn world units into pixels.
        part<Camera>("Main Camera").orthographicSize = 9.6f;
        if (GameObject.Find("Audio Manager (Persistent)") == null)
        {
            AudioManager am = part<AudioManager>("Audio Manager (Persistent)");
            am.clips = new[] { "main", "slide", "jump", "others", "win", "lose" }.Select(n => new AudioClip { name = n }).ToArray();
            am.sfx = am.gameObject.AddComponent<AudioSource>();
            am.bgm = am.gameObject.AddComponent<AudioSource>();
        }

        TopBar bar = part<TopBar>("Top Bar");
        bar.score_text = text(bar, "Score");
        bar.moves_text = text(bar, "Moves");
        bar.goal_text = text(bar, "Goal");

        PlayController pc = part<PlayController>("Play Controller");
        pc.topBar = bar.gameObject;
        pc.tileObj = new GameObject[8];
        for (int id = 0; id < 8; id++)
        {
            Tile t = part<Tile>("Tile " + values[id], values[id], 0.65f);
            t.col_id = id;
            t.cagePrefab = cage(t);
            // As a prefab the tile leaves the scene, so it is never updated, found or clicked; the
            // game makes copies of it that do take part.
            pc.tileObj[id] = Host.prefab(t.gameObject);
        }
        PredTile p = part<PredTile>("Prediction Tile", "1");
        p.tileSprite = sprites(values);
        p.cagePrefab = cage(p);
        pc.predTilePrefab = Host.prefab(p.gameObject);
        Trail trail = part<Trail>("Trail", "1");
        trail.tileSprite = sprites(values);
        pc.trail = Host.prefab(trail.gameObject);
        Tool tool = part<Tool>("Tool", "+1", 0.65f);
        tool.toolSprite = sprites("+1", "-1", "remove", "jumper");
        pc.toolPrefab = Host.prefab(tool.gameObject);
        pc.lockPrefab = Host.prefab(part<ToolLock>("Lock", "lock").gameObject);
        pc.text_blast = Host.prefab(part<TextMesh>("Text Blast").gameObject);
        // The radius of 20 lets a click almost anywhere reach the panel, and z = -5 keeps it in
        // front, since a click goes to the hit object with the lowest z.
        GoalPanel goal = part<GoalPanel>("Goal Panel", null, 20);
        goal.gameObject.AddComponent<Text>();
        goal.transform.position = new Vector3(0, 0, -5);
        pc.goalPanel = Host.prefab(goal.gameObject);
        GameoverPanel over = part<GameoverPanel>("Game Over Panel");
        over.gameObject.AddComponent<Text>();
        pc.gameoverPanel = Host.prefab(over.gameObject);
        return pc;
    }

    /// <summary>
    /// Clicks at a world point, mapped to the screen as the camera does.
    /// </summary>
    public static void click(float x, float y)
    {
        // With the screen 1920 pixels high this is 100 pixels per unit, and the camera sits at the
        // origin: x = 1, y = -2 gives the screen point (640, 760).
        float ppu = Screen.height / 19.2f;
        Host.click(Screen.width / 2f + x * ppu, Screen.height / 2f + y * ppu);
    }

    public static void click_cell(int i, int j)
    {
        // Columns pick the x coordinate and rows the y coordinate.
        click(PlayController.cell_x[j], PlayController.cell_y[i]);
    }

    /// <summary>
    /// Tool.fly sends tools to this height, so a click at a slot's x on this row lands on that
    /// slot's tool.
    /// </summary>
    public static float tool_row => PlayController.y_off - PlayController.num_rows * PlayController.t_size;

    /// <summary>
    /// Runs frames while a move is animating, then a few seconds more.
    /// </summary>
    public static void settle()
    {
        // At most 600 steps of 0.1 s, so 60 seconds of game time if the state never leaves
        // animating; the 3.5 s after it let tools fly in and panels appear.
        for (int k = 0; k < 600 && GV.state == GV.STATE.animating; k++)
            Host.run(0.1f);
        Host.run(3.5f);
    }

    static int cell(float v)
    {
        // Counts whole tile sizes, rounded to the nearest, so an offset of 2.1 tile sizes gives 2.
        return Mathf.RoundToInt(v / PlayController.t_size);
    }

    //  Predictions stand in round brackets, the selected tile in square ones; caged ones are marked with #.
    static void print()
    {
        // Cells left null print as " .  ", four characters wide like every filled cell, so the
        // columns stay under the header.
        string[,] board = new string[8, 8];
        foreach (PredTile p in Object.FindObjectsOfType<PredTile>())
            if (on_board(p.transform, out int i, out int j))
                board[i, j] = "(" + p.GetComponent<SpriteRenderer>().sprite.name + ")" + (p.cagePrefab.activeSelf ? "#" : " ");
        // Tiles are written after predictions, so a tile on the same cell as a prediction replaces
        // it.
        foreach (Tile t in Object.FindObjectsOfType<Tile>())
            if (on_board(t.transform, out int i, out int j))
            {
                string v = values[t.col_id];
                board[i, j] = (i == Tile.selected_i && j == Tile.selected_j ? "[" + v + "]" : " " + v + " ") + (t.cagePrefab.activeSelf ? "#" : " ");
            }
        Console.WriteLine("     0   1   2   3   4   5   6   7");
        for (int i = 0; i < 8; i++)
        {
            Console.Write(" " + i + "  ");
            for (int j = 0; j < 8; j++)
                Console.Write(board[i, j] ?? " .  ");
            Console.WriteLine();
        }

        string[] slots = Enumerable.Repeat("  ", 8).ToArray();
        foreach (Tool t in Object.FindObjectsOfType<Tool>())
            slots[cell(t.transform.position.x - PlayController.cell_x[0])] = t.GetComponent<SpriteRenderer>().sprite.name;
        foreach (ToolLock l in Object.FindObjectsOfType<ToolLock>())
            slots[cell(l.transform.position.x - PlayController.cell_x[0])] = "lock";
        if (PlayController.selected_tool_slot >= 0)
            slots[PlayController.selected_tool_slot] = "*" + slots[PlayController.selected_tool_slot] + "*";
        Console.WriteLine("tools: " + string.Join(" | ", slots));

        // Every active Text and TextMesh with text is printed: the top bar, the goal and game over
        // panels, and text blasts.
        foreach (string s in Object.FindObjectsOfType<Text>().Select(t => t.text).Concat(Object.FindObjectsOfType<TextMesh>().Select(t => t.text)))
            if (!string.IsNullOrEmpty(s))
                Console.WriteLine(s);
    }

    public static bool on_board(Transform t, out int i, out int j)
    {
        // Rows count downward from the top row, so i grows as y falls; a point outside the 8 by 8
        // grid yields false.
        i = cell(PlayController.cell_y[0] - t.position.y);
        j = cell(t.position.x - PlayController.cell_x[0]);
        return i >= 0 && i < 8 && j >= 0 && j < 8;
    }

    public static void Main(string[] args)
    {
        // The first argument is the level and the optional second a seed, so random tools and
        // tiles repeat from run to run.
        GV.level = int.Parse(args[0]);
        if (args.Length > 1)
            Random.InitState(int.Parse(args[1]));
        scene();
        // Five seconds of game time let every Start run and the opening animations end before the
        // first board is printed.
        Host.run(5);
        print();
        for (string line; (line = Console.ReadLine()) != null;)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (w[0] == "c")
                    click_cell(int.Parse(w[1]), int.Parse(w[2]));
                else if (w[0] == "t")
                    click(PlayController.cell_x[int.Parse(w[1])], tool_row);
                else if (w[0] == "w")
                    Host.run(float.Parse(w[1]));
                else
                    throw new FormatException();
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("commands: c ROW COL | t SLOT | w SECONDS");
                continue;
            }
            settle();
            print();
        }
        // Clearing the scene at the end of input sends OnDestroy to the game's objects.
        Host.new_scene();
    }
}
