using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the mission's goal; a click on it starts play.
/// </summary>
public class GoalPanel : MonoBehaviour
{
    void Start()
    {
        GetComponent<Text>().text = "Goal: " + TopBar.goal() + ". Click to start.";
    }

    void OnMouseDown()
    {
        GV.state = GV.STATE.play;
        Destroy(gameObject);
    }
}
