/*
 * Quits the application once this component's Start runs, before its first frame update.
 */
using UnityEngine;

namespace Velocity.Code.Util
{
    public class OnStartKillApplication:MonoBehaviour
    {
        void Start()
        {
            // Unity ignores this call while playing inside the editor.
            Application.Quit();
        }
    }
}
