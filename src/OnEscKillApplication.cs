/*
 * Hides the mouse cursor at start and quits the application when Escape is pressed.
 */
using UnityEngine;

public class OnEscKillApplication : MonoBehaviour
{
    void Start()
    {
        Cursor.visible = false;
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Application.Quit();
        }
    }
}
