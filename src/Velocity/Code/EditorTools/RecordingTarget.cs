using System;
using System.Collections.Generic;
using UnityEngine;

namespace Velocity.Code.EditorTools
{
    /// <summary>
    /// Represents a target for animation recording
    /// </summary>
    [Serializable]
    public class RecordingTarget
    {
        public GameObject GameObject;
        public List<string> PropertyPaths = new List<string>();
        public bool IsExpanded = true;
        
        // Track current values to detect changes
        [NonSerialized] public Dictionary<string, object> LastValues = new Dictionary<string, object>();
    }
}
