/*
 * Runs one game on an 8 by 8 board of tiles identified by col_id. The player selects a tile and
 * releases on an empty cell, and the tile either slides along a shortest free path or, with the
 * jumper tool, flies straight there. Groups of three or more equal tiles then fuse into one tile
 * of the next id, and new tiles drop in at cells that were predicted after the previous move.
 * State is shared through static fields such as the grid, layout and tools, which PredTile also
 * reads, and through GV, which holds score, move counts, level data and the STATE value. A move
 * runs as a chain of coroutines while GV.state is animating, so Update ignores input until
 * check_gameover sets play again or ends the game.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PlayController : MonoBehaviour
{
    public GameObject text_blast;
    public GameObject gameoverPanel;
    public GameObject tutorial;
    public GameObject goalPanel;
    public GameObject topBar;
    /// <summary>
    /// Tile prefabs indexed by tile id; ids up to 6 come from drops and fusion, and setup_grid
    /// takes index 7 for an X entry.
    /// </summary>
    public GameObject[] tileObj;
    public GameObject trail;
    public GameObject toolPrefab;
    public GameObject lockPrefab;
    public GameObject predTilePrefab;

    /// <summary>
    /// Static so that other components can read the board layout; Start fills them for an 8 by 8
    /// board.
    /// </summary>
    public static int num_rows, num_cols;
    public static float t_size;
    public static float x_off, y_off;

    /// <summary>
    /// World x of each column centre and world y of each row centre; PredTile reads these to place
    /// its markers.
    /// </summary>
    public static float[] cell_x;
    public static float[] cell_y;

    /// <summary>
    /// Null means empty; each add or removal below also adjusts filled_cells, and check_gameover
    /// treats filled_cells == total_cells as a full board.
    /// </summary>
    public static GameObject[,] grid;
    public static int filled_cells;
    public static int total_cells;

    /// <summary>
    /// Fusion count within one cascade; reset to 0 before each call to fusion, which uses it as
    /// score multiplier and combo count.
    /// </summary>
    public static int num_chains;

    /// <summary>
    /// Distance field built by Astar_path: steps to the destination, -1 for occupied cells,
    /// total_cells + 1 for cells not reached.
    /// </summary>
    int[,] path_grid;
    /// <summary>
    /// Set to 1 by check_fusion for each cell in the current same-id group; total_fuse holds the
    /// group size.
    /// </summary>
    int[,] fuse_grid;

    int total_fuse;

    /// <summary>
    /// Eight slots beneath the board: slots from num_tools on hold lock objects, the others hold an
    /// earned tool or null.
    /// </summary>
    public static GameObject[] tools;
    public static int num_tools; // The number of tools available; increases by 1 after every 20 moves.
    public static int selected_tool_slot; // The slot of the active tool; -1 if there is no active tool.
    public static int selected_tool_id;

    /// <summary>
    /// Six slots, the largest count calc_more_tiles can return.
    /// </summary>
    int max_pred_tiles;
    int[,] pred_tile_info;  //  Record the predicted tile info (id, row, col and lock state) for the next move.
    GameObject[] predTile;

    // Use this for initialization
    void Start()
    {
        AudioManager.music("");

        //  Setup the grid layout info
        num_rows = 8;
        num_cols = 8;

        t_size = 1.35f;
        // Centres the columns on x = 0 but shifts the rows up by one cell: with t_size 1.35, x_off
        // = -3.5 * 1.35 = -4.725 and y_off = 3 * 1.35 = 4.05, so row 7 sits at y = -5.4 and the
        // tool row below at -6.75.
        x_off = -((float)num_cols / 2 - 0.5f) * t_size;
        y_off = ((float)num_rows / 2 - 1) * t_size;

        total_cells = num_rows * num_cols;
        filled_cells = 0;

        //  Calculate the grid position.
        cell_x = new float[num_cols];
        cell_y = new float[num_rows];
        for (int i = 0; i < num_rows; i++)
        {
            cell_y[i] = y_off - i * t_size;
        }
        for (int j = 0; j < num_cols; j++)
        {
            cell_x[j] = x_off + j * t_size;
        }

        //  Initialize the tile grid.
        grid = new GameObject[num_rows, num_cols];
        for (int i = 0; i < num_rows; i++)
        {
            for (int j = 0; j < num_cols; j++)
            {
                grid[i, j] = null;
            }
        }

        GV.score = 0;
        GV.num_moves = 0;
        GV.num_sevens = 0;
        GV.num_unlocks = 0;
        GV.curr_max_combo = 0;

        // Stays paused while the board is filled; random_grid switches to play when it finishes.
        GV.state = GV.STATE.paused;

        // The coroutine runs synchronously up to its first yield, so in a random game the first
        // add_tile call runs while max_pred_tiles is still 0 and places that tile at random.
        if (GV.level == GV.max_level + 1) //  A random game
            StartCoroutine(random_grid());
        else //  A mission
            StartCoroutine(setup_grid());

        path_grid = new int[num_rows, num_cols];
        fuse_grid = new int[num_rows, num_cols];

        //  setup the tool box;
        tools = new GameObject[8];
        num_tools = 3;
        selected_tool_slot = -1;
        selected_tool_id = -1;
        Tile.selected_i = Tile.selected_j = -1; //  A selection left by an earlier game is gone.

        // Slots 3 to 7 start locked, and add_move removes one lock each time num_tools rises; lock
        // i sits at the x of column i in the row just below the board.
        for (int i = num_tools; i < 8; i++)
        {
            Vector3 p = new Vector3(x_off + t_size * i, y_off - num_rows * t_size, -1f);
            tools[i] = Instantiate(lockPrefab, p, Quaternion.identity);
        }

        //  Setup the predition tiles.
        max_pred_tiles = 6;
        pred_tile_info = new int[max_pred_tiles, 4];
        predTile = new GameObject[max_pred_tiles];
        for (int i = 0; i < max_pred_tiles; i++)
        {
            predTile[i] = Instantiate(predTilePrefab);
            pred_tile_info[i, 0] = -1;  //  No prediction in this slot yet.
        }
    }

    // Update is called once per frame
    void Update()
    {
        // Input is handled only in play state with a tile already selected, on release of the
        // primary mouse button.
        if (GV.state != GV.STATE.play)
            return;

        if (Tile.selected_i == -1)    //  Nothing is selected.
            return;

        if (Input.GetMouseButtonUp(0))
        {
            // Converts pointer pixels to cells: scale is pixels per cell, and x and y are cell
            // offsets from the screen centre, with y growing downward to match the row order.
            // Example: a release at the centre of the top-left cell gives x = -3.5 and y = -3, so
            // idx_j = round(0) = 0 and idx_i = round(0) = 0.
            float scale = Screen.height / 19.2f * t_size;
            float x, y;
            int idx_i, idx_j;
            x = (Input.mousePosition.x - Screen.width / 2.0f) / scale;
            y = -(Input.mousePosition.y - Screen.height / 2.0f) / scale;
            idx_j = Mathf.RoundToInt(x + num_cols / 2.0f - 0.5f);
            idx_i = Mathf.RoundToInt(y + num_rows / 2.0f - 1.0f);
            // Only an empty cell inside the board is a valid target; anything else leaves the
            // selection and the state unchanged.
            if (idx_i < 0 || idx_i > num_rows - 1 || idx_j < 0 || idx_j > num_cols - 1 || grid[idx_i, idx_j] != null)
            {
                return;
            }
            
            //  Increase move counter by 1.
            add_move();

            // A jump ignores walls and path; every other selection slides.
            if (selected_tool_id == 3)  //  Jumper
            {
                StartCoroutine(jump_process(idx_i, idx_j));
                return;
            }

            StartCoroutine(slide_process(idx_i, idx_j)); //  Normal case.
        }
    }

    /// <summary>
    /// One slide move in order: build the distance field, slide, fuse at the landing cell, drop new
    /// tiles that may each fuse in turn, then decide win or loss and predict the next drop.
    /// </summary>
    IEnumerator slide_process(int dest_i, int dest_j)
    {
        GV.state = GV.STATE.animating;

        yield return StartCoroutine(Astar_path(dest_i, dest_j));

        // The selected cell still holds the unreached value, so no empty path joins it to the
        // destination and the move ends without sliding.
        if (path_grid[Tile.selected_i, Tile.selected_j] == total_cells + 1)
        {
            GV.state = GV.STATE.play;
            yield break;
        }

        yield return StartCoroutine(move_tile(dest_i, dest_j));

        num_chains = 0;
        yield return StartCoroutine(fusion(dest_i, dest_j));

        int more_tiles = calc_more_tiles();

        for (int i = 0; i < more_tiles; i++)
        {
            // Each dropped tile starts its own chain count, so combos do not carry across drops.
            num_chains = 0;
            // add_tile returns false once the board is full, which stops further drops.
            if (add_tile(4, out dest_i, out dest_j))
            {
                yield return new WaitForSeconds(0.5f);
                yield return StartCoroutine(fusion(dest_i, dest_j));
            }
            else
            {
                break;
            }
        }
        
        check_gameover();
        // Predictions for the next move are made only after this move's drops, so they are placed
        // among the cells still empty.
        predict_tiles(4);
    }

    /// <summary>
    /// Tool move: the selected tile flies straight to the target over 20 frames of 0.03 s, then
    /// only fusion at the landing cell and the game-over check follow, with no new tiles dropped.
    /// </summary>
    IEnumerator jump_process(int dest_i, int dest_j)
    {
        GV.state = GV.STATE.animating;

        GameObject t = grid[Tile.selected_i, Tile.selected_j];
        t.GetComponent<Tile>().stop_animation();

        //  Consume the active tool.
        consume_active_tool();

        Vector3 lift = new Vector3(0, 0, -1);
        Vector3 dest_v3 = new Vector3(cell_x[dest_j], cell_y[dest_i], t.transform.position.z);

        transform.position = transform.position + lift;
        dest_v3 = dest_v3 + lift;

        //  Play jumping animation.
        AudioManager.play("others");
        
        int num_steps = 20;
        // Each step covers a quarter of the remaining distance, so 20 steps cover 1 - 0.75^20,
        // about 99.7 percent; the line after the loop snaps the rest.
        for (int i = 0; i < num_steps; i++)
        {
            t.transform.position = Vector3.Lerp(t.transform.position, dest_v3, 0.25f);
            yield return new WaitForSeconds(0.03f);
        }

        // Subtracting lift restores the tile's original z.
        t.transform.position = dest_v3 - lift;

        // The grid changes only after the flight, so the old cell counts as occupied during the
        // animation.
        grid[Tile.selected_i, Tile.selected_j] = null;
        grid[dest_i, dest_j] = t;

        t.GetComponent<Tile>().setup(dest_i, dest_j);
        Tile.selected_i = Tile.selected_j = -1;
        
        yield return new WaitForSeconds(0.5f);

        num_chains = 0;

        yield return StartCoroutine(fusion(dest_i, dest_j));

        check_gameover();
    }

    /// <summary>
    /// Builds path_grid as a distance field from the destination instead of searching from the
    /// tile. The destination is 0, occupied cells are walls (-1), and every other cell, including
    /// the selected tile's own cell, starts at total_cells + 1 as unreached. Sweeps from each of
    /// the four directions lower a cell to one more than its neighbour, repeating until a full
    /// round changes nothing. Example: a free cell two steps from the destination ends at 2, and
    /// any reachable cell ends below total_cells + 1, which slide_process tests.
    /// </summary>
    IEnumerator Astar_path(int dest_i, int dest_j)
    {
        for (int i = 0; i < num_rows; i++)
        {
            for (int j = 0; j < num_cols; j++)
            {
                if (i == dest_i && j == dest_j)
                {
                    path_grid[i, j] = 0;    //  Destination cell.
                }
                else if (i == Tile.selected_i && j == Tile.selected_j)
                {
                    path_grid[i, j] = total_cells + 1;  //  The current tile cell.
                }
                else if (grid[i, j] != null)
                {
                    path_grid[i, j] = -1;   //  Wall.
                }
                else
                {
                    path_grid[i, j] = total_cells + 1;  //  Empty floor.
                }
            }
        }

        bool changed;
        
        do
        {
            changed = false;

            //  Go from below.
            for (int j = 0; j < num_cols; j++)
            {
                for (int i = num_rows - 2; i >= 0; i--)  // Except the bottom row
                {
                    if (path_grid[i, j] == -1 || path_grid[i + 1, j] == -1) // For walls;
                        continue;
                    if (path_grid[i, j] <= path_grid[i + 1, j] + 1) // Has been explored.
                        continue;

                    path_grid[i, j] = path_grid[i + 1, j] + 1;
                    changed = true;
                }
            }

            //  Go from top.
            for (int j = 0; j < num_cols; j++)
            {
                for (int i = 1; i < num_rows; i++) // Except the top row
                {
                    if (path_grid[i, j] == -1 || path_grid[i - 1, j] == -1) // For walls;
                        continue;
                    if (path_grid[i, j] <= path_grid[i - 1, j] + 1) // Has been explored.
                        continue;

                    path_grid[i, j] = path_grid[i - 1, j] + 1;
                    changed = true;
                }
            }

            //  Go from the right side.
            for (int i = 0; i < num_rows; i++)
            {
                for (int j = num_cols - 2; j >= 0; j--) // Except the right-most column
                {
                    if (path_grid[i, j] == -1 || path_grid[i, j + 1] == -1) // For walls;
                        continue;
                    if (path_grid[i, j] <= path_grid[i, j + 1] + 1) // Has been explored.
                        continue;

                    path_grid[i, j] = path_grid[i, j + 1] + 1;
                    changed = true;
                }
            }

            //  Go from the left side.
            for (int i = 0; i < num_rows; i++)
            {
                for (int j = 1; j < num_cols; j++) // Except the left-most column
                {
                    if (path_grid[i, j] == -1 || path_grid[i, j - 1] == -1) // For walls;
                        continue;
                    if (path_grid[i, j] <= path_grid[i, j - 1] + 1) // Has been explored.
                        continue;

                    path_grid[i, j] = path_grid[i, j - 1] + 1;
                    changed = true;
                }
            }

            // Yields one frame per round of four sweeps, so a winding board spreads the work over
            // several frames while callers wait on the coroutine.
            yield return null;

        } while (changed);
    }

    /// <summary>
    /// Walks the tile one cell at a time down path_grid from the selected cell to the destination,
    /// leaving a trail and bumping neighbours at each cell, then stores it in the grid at the
    /// destination and clears the selection. Needs path_grid built by Astar_path for the same
    /// destination.
    /// </summary>
    IEnumerator move_tile(int dest_i, int dest_j)
    {
        int curr_i = Tile.selected_i;
        int curr_j = Tile.selected_j;
        int next_i = curr_i, next_j = curr_j;

        GameObject t = grid[curr_i, curr_j];
        t.GetComponent<Tile>().stop_animation();

        //  Remove the tile from the grid
        grid[curr_i, curr_j] = null;
        int col_id = t.GetComponent<Tile>().col_id;

        AudioManager.play("slide");
        
        //  Slide tile from current location to dest
        do
        {
            nudge(curr_i, curr_j);

            GameObject tr = Instantiate(trail, t.transform.position, Quaternion.identity);
            tr.GetComponent<Trail>().setup(col_id);

            find_next_cell(curr_i, curr_j, out next_i, out next_j); // Just to calculate next_i, next_j

            Vector3 dest_v3 = new Vector3(cell_x[next_j], cell_y[next_i], t.transform.position.z);

            //  Animate the tile over a few frames (lerp)
            for (int i = 0; i < 3; i++)
            {
                t.transform.position = Vector3.Lerp(t.transform.position, dest_v3, 0.5f);
                yield return new WaitForSeconds(0.015f);
            }

            curr_i = next_i;
            curr_j = next_j;

        } while (curr_i != dest_i || curr_j != dest_j);

        grid[curr_i, curr_j] = t;
        t.GetComponent<Tile>().setup(curr_i, curr_j);
        Tile.selected_i = Tile.selected_j = -1;

        yield return new WaitForSeconds(0.25f);
    }

    /// <summary>
    /// Fuses the group containing the given cell: when three or more connected cells share its id,
    /// all are removed, score and combo are updated, and a tile one id higher is placed on that
    /// cell, which is then tested again to give cascades. Stops when the group is smaller than
    /// three or the cell holds id 6, which is never fused here. The cell must not be empty.
    /// </summary>
    IEnumerator fusion(int idx_i, int idx_j)
    {
        do
        {
            int col_id = grid[idx_i, idx_j].GetComponent<Tile>().col_id;
            if (col_id == 6)
                yield break;

            // Reset the fusion grid
            for (int i = 0; i < num_rows; i++)
            {
                for (int j = 0; j < num_cols; j++)
                {
                    fuse_grid[i, j] = 0;
                }
            }
            total_fuse = 0;

            // Check big fusion
            check_fusion(col_id, idx_i, idx_j);

            // Three is the smallest group that fuses.
            if (total_fuse >= 3)
            {
                num_chains++;

                AudioManager.play("jump");

                // Clean up fusion and add score
                for (int i = 0; i < num_rows; i++)
                {
                    for (int j = 0; j < num_cols; j++)
                    {
                        if (fuse_grid[i, j] == 1)
                        {
                            grid[i, j].GetComponent<Tile>().close();
                            grid[i, j] = null;
                            filled_cells--;
                        }
                    }
                }

                // pts grows with group size and id, and the score adds the chain number times pts
                // squared. Example: a first fusion of 3 tiles of id 0 gives pts = 3 and adds 1 * 9
                // = 9; a second link of 4 tiles of id 1 gives pts = 8 and adds 2 * 64 = 128.
                int pts = total_fuse * (col_id + 1);
                GV.score += num_chains * pts * pts;

                if (num_chains >= 2)
                {
                    GameObject tb = Instantiate(text_blast);
                    tb.GetComponent<TextMesh>().text = "Combo x" + num_chains;

                    if (num_chains > GV.curr_max_combo)
                    {
                        GV.curr_max_combo = num_chains;
                    }
                }

                // A group of four or more, or any second or later link in a chain, earns a tool.
                if (total_fuse >= 4 || num_chains >= 2)
                {
                    //  This is a special action, to earn a tool...
                    add_tool(idx_i, idx_j);
                }

                yield return new WaitForSeconds(0.1f);

                // Create a new tile at the location of fusion and upgrade
                add_tile2(col_id + 1, idx_i, idx_j);

                yield return new WaitForSeconds(0.5f);
            }
            else
            {
                yield break;
            }
        } while (total_fuse >= 3);
    }

    /// <summary>
    /// Replaces the selected tile with one whose id differs by inc, counting a move; the state is
    /// set before the coroutine starts so Update stops taking input at once.
    /// </summary>
    public void change_tile_val(int inc)
    {
        GV.state = GV.STATE.animating;
        StartCoroutine(change_tile_val1(inc));
    }
    /// <summary>
    /// Needs a selected tile. Lowering a 6 reduces num_sevens here, while add_tile2 raises it when
    /// the new id is 6, so the count follows the change; the new tile then fuses like a landed
    /// tile.
    /// </summary>
    IEnumerator change_tile_val1(int inc)
    {
        int i = Tile.selected_i;
        int j = Tile.selected_j;
        int id = grid[i, j].GetComponent<Tile>().col_id;

        add_move();

        if (id == 6 && inc == -1)
            GV.num_sevens--;

        grid[i, j].GetComponent<Tile>().close();
        grid[i, j] = null;
        filled_cells--;

        yield return new WaitForSeconds(0.1f);

        add_tile2(id + inc, i, j);

        yield return new WaitForSeconds(0.5f);

        num_chains = 0;
        yield return StartCoroutine(fusion(i, j));

        check_gameover();
    }

    /// <summary>
    /// Removes the tool in the active slot and frees that slot for add_tool; selected_tool_slot
    /// must name a slot, not -1.
    /// </summary>
    public void consume_active_tool()
    {
        int id = selected_tool_slot;
        tools[id].GetComponent<Tool>().remove();
        tools[id] = null;
    }

    /// <summary>
    /// Sends a bump to each occupied orthogonal neighbour, with 0 to 3 naming up, down, left and
    /// right; cells outside the board are skipped.
    /// </summary>
    private void nudge(int curr_i, int curr_j)
    {
        int i = curr_i - 1;
        int j = curr_j;

        if (i >= 0 && grid[i, j] != null)
        {
            grid[i, j].GetComponent<Tile>().bump(0); // up
        }

        i = curr_i + 1;
        j = curr_j;
        if (i < num_rows && grid[i, j] != null)
        {
            grid[i, j].GetComponent<Tile>().bump(1); // down
        }

        i = curr_i;
        j = curr_j - 1;
        if (j >= 0 && grid[i, j] != null)
        {
            grid[i, j].GetComponent<Tile>().bump(2); // left
        }

        i = curr_i;
        j = curr_j + 1;
        if (j < num_cols && grid[i, j] != null)
        {
            grid[i, j].GetComponent<Tile>().bump(3); // right
        }
    }

    /// <summary>
    /// Depth-first flood fill over the four neighbours: marks each connected cell with the same
    /// col_id in fuse_grid and counts it in total_fuse. The mark stops revisits, so each cell is
    /// counted once and recursion depth stays within total_cells.
    /// </summary>
    private void check_fusion(int col_id, int idx_i, int idx_j)
    {
        if (idx_i < 0 || idx_j < 0 || idx_i >= num_rows || idx_j >= num_cols)   //  Out of boundaries
            return;
        if (grid[idx_i, idx_j] == null)     //  Empty spot;
            return;
        if (fuse_grid[idx_i, idx_j] == 1)       //  Checked;
            return;
        if (grid[idx_i, idx_j].GetComponent<Tile>().col_id != col_id)     //  Not the same color/number;
            return;

        fuse_grid[idx_i, idx_j] = 1;
        total_fuse++;

        check_fusion(col_id, idx_i, idx_j - 1);
        check_fusion(col_id, idx_i, idx_j + 1);
        check_fusion(col_id, idx_i - 1, idx_j);
        check_fusion(col_id, idx_i + 1, idx_j);
    }

    /// <summary>
    /// Picks a neighbour whose distance is one less, trying up, down, left, then right, so ties
    /// between equal-length paths follow that order. In a finished field from Astar_path each
    /// reached cell other than the destination has such a neighbour.
    /// </summary>
    private void find_next_cell(int curr_i, int curr_j, out int next_i, out int next_j)
    {
        int v = path_grid[curr_i, curr_j] - 1;
        next_i = curr_i - 1;
        next_j = curr_j;
        if (next_i >= 0 && path_grid[next_i, next_j] == v)        //  Go up;
            return;

        next_i = curr_i + 1;
        next_j = curr_j;
        if (next_i < num_rows && path_grid[next_i, next_j] == v)      //  Go down
            return;

        next_i = curr_i;
        next_j = curr_j - 1;
        if (next_j >= 0 && path_grid[next_i, next_j] == v)        //  Go left
            return;

        next_i = curr_i;
        next_j = curr_j + 1;
        if (next_j < num_cols && path_grid[next_i, next_j] == v)      //  Go right
            return;

    }

    /// <summary>
    /// Number of tiles dropped after a move, chosen by move count and level kind. With prediction
    /// set, the count is for the move about to be made, since predict_tiles runs before that move
    /// adds to num_moves. Example: in a mission at 49 moves a prediction uses 50 and returns 4,
    /// matching what slide_process asks for after the 50th move.
    /// </summary>
    private int calc_more_tiles(bool prediction = false)
    {
        int num = GV.num_moves;

        if (prediction)
        {
            num++;
        }

        // The tutorial level fixes the first two drops at 2 and 3 tiles, matching the fixed
        // entries in predict_tiles.
        if (GV.level == 0 && num <= 2)  //  Tutorial...
        {
            if (num == 1)
                return 2;
            if (num == 2)
                return 3;
        }

        // Random games grow from 3 to 6 tiles at 20, 50 and 80 moves; missions below grow from 2
        // to 5 at 10, 50 and 100.
        if (GV.level == GV.max_level + 1 /* A random game */)
        {
            if (num >= 80)
                return 6;

            if (num >= 50)
                return 5;

            if (num >= 20)
                return 4;

            return 3;
        }

        if (num >= 100)
            return 5;

        if (num >= 50)
            return 4;

        if (num >= 10)
            return 3;
        
        return 2;
    }

    /// <summary>
    /// Starts at a random cell and scans forward in row-major order, wrapping from the last cell to
    /// the first, until it finds an empty one; the -1 makes the first cell tested the random one
    /// itself. Callers check for a free cell first, as the loop only ends on an empty one.
    /// </summary>
    private void find_empty_cell(out int idx_i, out int idx_j)
    {
        int v = Random.Range(0, total_cells) - 1;
        do
        {
            v = (v + 1) % total_cells;
            idx_i = v / num_cols;
            idx_j = v % num_cols;
        } while (grid[idx_i, idx_j] != null);
    }

    /// <summary>
    /// Drops one tile and returns its cell through idx_i and idx_j, or returns false on a full
    /// board. It takes the first prediction slot still set, clearing and hiding it; a prediction
    /// whose cell has filled since is discarded and the next slot is tried. With no usable
    /// prediction it falls back to a random id below max_id, a random empty cell and a random lock
    /// state.
    /// </summary>
    bool add_tile(int max_id, out int idx_i, out int idx_j)
    {
        idx_i = idx_j = -1; // Initialization

        if (filled_cells == total_cells)
        {
            return false;
        }

        int id = -1;

        int idx;
        bool is_locked = false;

        for (idx = 0; idx < max_pred_tiles; idx++)
        {
            id = pred_tile_info[idx, 0];
            if (id == -1)
                continue;

            idx_i = pred_tile_info[idx, 1];
            idx_j = pred_tile_info[idx, 2];
            pred_tile_info[idx, 0] = -1;

            predTile[idx].GetComponent<PredTile>().hide();

            if (grid[idx_i, idx_j] != null) // An entry was filled by one of the tool.
            {
                id = -1;
            }
            else
            {
                is_locked = pred_tile_info[idx, 3] == 1;
                break;
            }
        }

        if (id == -1)
        {
            id = Random.Range(0, max_id);
            find_empty_cell(out idx_i, out idx_j);

            is_locked = new_tile_lock_state();
        }

        GameObject t = Instantiate(tileObj[id]);
        t.GetComponent<Tile>().setup(idx_i, idx_j, is_locked);

        grid[idx_i, idx_j] = t;
        filled_cells++;

        return true;
    }

    /// <summary>
    /// Places a tile of the given id at the given cell, bypassing predictions and lock odds, and
    /// does nothing on a full board; used for fusion results and changed tiles, keeping
    /// GV.num_sevens in step with tiles of id 6.
    /// </summary>
    void add_tile2(int id, int idx_i, int idx_j)
    {
        if (filled_cells == total_cells)
        {
            return;
        }

        GameObject t = Instantiate(tileObj[id]);
        t.GetComponent<Tile>().setup(idx_i, idx_j);

        grid[idx_i, idx_j] = t;
        filled_cells++;

        if (id == 6)
            GV.num_sevens++;
    }

    /// <summary>
    /// Chooses cells, ids and lock states for the tiles the next move will drop, stores them in
    /// pred_tile_info and shows the markers; the tutorial's first two moves use fixed entries.
    /// </summary>
    void predict_tiles(int max_id)
    {
        if (GV.level == 0 && GV.num_moves < 2) // Tutorial
        {
            if (GV.num_moves == 0)
            {
                set_pred_tile(0, 1, 1, 5, false);
                set_pred_tile(1, 1, 2, 6, false);
            }
            else if (GV.num_moves == 1)
            {
                set_pred_tile(0, 2, 4, 2, false);
                set_pred_tile(1, 2, 3, 3, false);
                set_pred_tile(2, 2, 4, 4, false);
            }
            return;
        }

        if (filled_cells == total_cells)
        {
            return;
        }

        int more_tiles = calc_more_tiles(true);
        // Never predicts more tiles than there are empty cells, since each find_empty_cell call
        // needs a free cell.
        if (filled_cells + more_tiles > total_cells)
            more_tiles = total_cells - filled_cells;

        int i, idx_i = 0, idx_j = 0;

        for (i = 0; i < more_tiles; i++)
        {
            find_empty_cell(out idx_i, out idx_j);

            set_pred_tile(i, Random.Range(0, max_id), idx_i, idx_j, new_tile_lock_state());

            // Markers are put into grid for a moment so the next find_empty_cell call skips cells
            // already predicted; the loop below removes them so grid holds only real tiles again.
            grid[idx_i, idx_j] = predTile[i];
        }

        for (i = 0; i < more_tiles; i++)
        {
            idx_i = pred_tile_info[i, 1];
            idx_j = pred_tile_info[i, 2];

            grid[idx_i, idx_j] = null;
        }

        // Unused slots are emptied so add_tile does not consume a stale prediction.
        for (i = more_tiles; i < max_pred_tiles; i++)
        {
            pred_tile_info[i, 0] = -1;
            predTile[i].GetComponent<PredTile>().hide();
        }
    }


    private void set_pred_tile(int idx, int tile_id, int idx_i, int idx_j, bool is_locked)
    {
        pred_tile_info[idx, 0] = tile_id;
        pred_tile_info[idx, 1] = idx_i;
        pred_tile_info[idx, 2] = idx_j;
        pred_tile_info[idx, 3] = is_locked ? 1 : 0;

        predTile[idx].GetComponent<PredTile>().show(tile_id, idx_i, idx_j, is_locked);
    }

    /// <summary>
    /// Lock odds by move count: up to 50 moves no tile is locked, 51 to 100 gives 1 in 16, above
    /// 100 gives 1 in 8, as Random.Range excludes its upper bound.
    /// </summary>
    private bool new_tile_lock_state()
    {
        int locking_odds = 1;
        if (GV.num_moves > 100)
        {
            locking_odds = Random.Range(0, 8);
        }
        else if (GV.num_moves > 50)
        {
            locking_odds = Random.Range(0, 16);
        }

        if (locking_odds == 0)
            return true;

        return false;
    }

    /// <summary>
    /// Clears a cell without destroying its object, keeps filled_cells and num_sevens in step,
    /// counts a move and checks for the end of the game.
    /// </summary>
    public void remove_tile(int id, int idx_i, int idx_j)
    {
        grid[idx_i, idx_j] = null;
        filled_cells--;

        if (id == 6)
            GV.num_sevens--;

        add_move();

        check_gameover();
    }

    /// <summary>
    /// Gives a new tool to the first empty unlocked slot; the tool spawns at the fusion cell and
    /// init receives its slot. With every unlocked slot full, the tool is created and removed at
    /// once.
    /// </summary>
    private void add_tool(int idx_i, int idx_j)
    {
        int i;
        int free_tool_loc = -1;
        for (i = 0; i < num_tools; i++)
        {
            if (tools[i] == null)
            {
                free_tool_loc = i;
                break;
            }
        }

        Vector3 v3 = new Vector3(cell_x[idx_j], cell_y[idx_i], -1f);
        GameObject g = Instantiate(toolPrefab, v3, Quaternion.identity);

        if (free_tool_loc != -1)
        {
            tools[free_tool_loc] = g;
            g.GetComponent<Tool>().init(free_tool_loc);
        }
        else
        {
            g.GetComponent<Tool>().remove();
        }
    }

    /// <summary>
    /// Counts a move; at 20, 40, 60, 80 and 100 moves one more slot opens, its lock is removed and
    /// the slot is left empty for add_tool. After 100, num_tools stays 8, the size of tools.
    /// </summary>
    private void add_move()
    {
        GV.num_moves++;

        bool to_unlock_a_tool = false;

        if (GV.num_moves == 20)   //  unlock a 4th tool
        {
            num_tools = 4;
            to_unlock_a_tool = true;
        }
        if (GV.num_moves == 40)   //  unlock a 5th tool
        {
            num_tools = 5;
            to_unlock_a_tool = true;
        }
        if (GV.num_moves == 60)   //  unlock a 6th tool
        {
            num_tools = 6;
            to_unlock_a_tool = true;
        }
        if (GV.num_moves == 80)   //  unlock a 7th tool
        {
            num_tools = 7;
            to_unlock_a_tool = true;
        }
        if (GV.num_moves == 100)   //  unlock a 8th tool
        {
            num_tools = 8;
            to_unlock_a_tool = true;
        }

        if (to_unlock_a_tool)
        {
            int id = num_tools - 1;
            tools[id].GetComponent<ToolLock>().remove();
            tools[id] = null;
        }
    }

    /// <summary>
    /// Builds a mission board from GV.level_str, then sets its targets, top bar, goal panel and
    /// first predictions. Each row has num_cols tile characters: X for the special tile, a digit d
    /// above 0 for tile id d - 1, and 0 for empty. Longer rows carry lock flags after one
    /// separator, so the flag for column j is at j + num_cols + 1, index 9 for j = 0 here.
    /// int.Parse throws on any other character.
    /// </summary>
    IEnumerator setup_grid()
    {
        int i, j;
        
        for (i = 0; i < num_rows; i++)
        {
            string row = GV.level_str[GV.level, i];
            int len = row.Length;
            for (j = 0; j < num_cols; j++)
            {
                string entry = row.Substring(j, 1);

                if (entry == "X")   //  The special X tile.
                {
                    GameObject t = Instantiate(tileObj[7]);
                    t.GetComponent<Tile>().setup(i, j, false);

                    grid[i, j] = t;
                    filled_cells++;

                    // Waits after each tile so the board fills one tile at a time.
                    yield return new WaitForSeconds(0.1f);
                }
                else if (int.Parse(row.Substring(j, 1)) > 0)
                {
                    GameObject t = Instantiate(tileObj[int.Parse(row.Substring(j, 1)) - 1]);
                    bool is_locked = false;

                    if (len > num_cols && row.Substring(j + num_cols + 1, 1) != "0")
                    {
                        is_locked = true;
                    }

                    t.GetComponent<Tile>().setup(i, j, is_locked);

                    grid[i, j] = t;
                    filled_cells++;

                    yield return new WaitForSeconds(0.1f);
                }
            }
        }

        //  Setup the target flag
        GV.tgt_score = -1;
        GV.tgt_moves = -1;
        GV.tgt_sevens = -1;
        GV.tgt_unlocks = -1;

        // Every mission limits moves; -1 leaves the other targets off, since check_gameover only
        // honours targets above 0.
        GV.tgt_moves = GV.level_tgt[GV.level, 0];

        // Level number mod 4 picks the goal: 0 survives to the move limit, while 1, 2 and 3 reach
        // a count of id 6 tiles, a score or an unlock count read from level_tgt column 1.
        GV.level_type = GV.level % 4;

        if (GV.level_type == 1)
        {
            GV.tgt_sevens = GV.level_tgt[GV.level, 1];
        }
        else if (GV.level_type == 2)
        {
            GV.tgt_score = GV.level_tgt[GV.level, 1];
        }
        else if (GV.level_type == 3)
        {
            GV.tgt_unlocks = GV.level_tgt[GV.level, 1];
        }

        topBar.GetComponent<TopBar>().setup();

        Instantiate(goalPanel);

        predict_tiles(4);
    }

    /// <summary>
    /// Seeds a random game with seven tiles of ids 0 to 3 at random cells, clears all targets,
    /// opens play and makes the first predictions.
    /// </summary>
    IEnumerator random_grid()
    {
        int idx_i = -1, idx_j = -1;
        int i;

        for (i = 0; i < 7; i++)     //  7 small ones.
        {
            add_tile(4, out idx_i, out idx_j);
            yield return new WaitForSeconds(0.4f);
        }

        GV.tgt_score = -1;
        GV.tgt_moves = -1;
        GV.tgt_sevens = -1;
        GV.tgt_unlocks = -1;

        GV.state = GV.STATE.play;

        predict_tiles(4);
    }

    /// <summary>
    /// Decides the result after a move and starts gameover if the game ended, otherwise returns the
    /// state to play. A random game ends as a win once the board is full; level type 0 wins on
    /// reaching the move limit and loses on a full board first; other levels win when any set
    /// target is met and lose on running out of moves or space. Example: with tgt_moves 30 and
    /// tgt_score 500, a score of 520 at move 30 wins, as the win test comes first.
    /// </summary>
    private void check_gameover()
    {
        // Once decided, the result is kept.
        if (GV.state == GV.STATE.win || GV.state == GV.STATE.lose)
            return;

        if (GV.level == GV.max_level + 1) // Random game
        {
            if (filled_cells == total_cells)
            {
                GV.state = GV.STATE.win;
            }
        }
        else if (GV.level_type == 0) // counting down..
        {
            if (GV.num_moves >= GV.tgt_moves)
            {
                GV.state = GV.STATE.win;
            }
            else if (filled_cells == total_cells)
            {
                GV.state = GV.STATE.lose;
            }
        }
        else // For other types of tasks...
        {
            if ((GV.tgt_score > 0 && GV.score >= GV.tgt_score) ||
               (GV.tgt_sevens > 0 && GV.num_sevens >= GV.tgt_sevens) ||
                (GV.tgt_unlocks > 0 && GV.num_unlocks >= GV.tgt_unlocks))
            {
                GV.state = GV.STATE.win;
            }
            else if (GV.num_moves >= GV.tgt_moves || filled_cells == total_cells)
            {
                GV.state = GV.STATE.lose;
            }
        }

        if (GV.state == GV.STATE.win || GV.state == GV.STATE.lose)
        {
            StartCoroutine(gameover());
        }
        else // It is possible that the previous game end condition has been changed by a special act.
        {
            GV.state = GV.STATE.play;
        }
    }

    /// <summary>
    /// Makes every tile dance, plays the result sound, waits 3 s on a win or 2 s on a loss, then
    /// shows the game-over panel.
    /// </summary>
    IEnumerator gameover()
    {
        int i, j;

        for (i = 0; i < num_rows; i++)
        {
            for (j = 0; j < num_cols; j++)
            {
                if (grid[i, j] != null)
                {
                    grid[i, j].GetComponent<Tile>().dance();
                }
            }
        }

        if (GV.state == GV.STATE.win)
        {
            AudioManager.play("win");
            yield return new WaitForSeconds(3);
        }
        else
        {
            AudioManager.play("lose");
            yield return new WaitForSeconds(2f);
        }

        Instantiate(gameoverPanel);
    }

    /// <summary>
    /// Switches back to the main music when this controller is destroyed, but only if an object
    /// named Audio Manager (Persistent) still exists.
    /// </summary>
    void OnDestroy()
    {
        GameObject am = GameObject.Find("Audio Manager (Persistent)");
        if (am != null)
            AudioManager.music("main");

    }
}
