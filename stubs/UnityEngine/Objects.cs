// Stand-in for Unity's scene objects (UnityEngine: Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject, Transform, Camera and the plain components the scripts name) and
// its inspector attributes. Objects live in the PlayerLoop's scene, in creation order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Num = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Destroys at once in this stub, unlike Unity, where Destroy waits until after the current
        /// Update loop and only DestroyImmediate acts at once.
        /// </summary>
        public static void Destroy(Object obj) => PlayerLoop.Destroy(obj);
        public static void DestroyImmediate(Object obj) => PlayerLoop.Destroy(obj);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>
        /// Only components are searched, so FindObjectsOfType&lt;GameObject&gt;() is empty in this
        /// stub, unlike Unity, which returns the scene's GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => PlayerLoop.Components().OfType<T>().ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>Camera.main is the enabled camera on an object tagged "MainCamera".</summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            PlayerLoop.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // Calls no Awake or OnEnable, unlike Unity, which runs Awake as soon as a component is
            // added to an active object.
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    }

    public class Component : Object
    {
        /// <summary>Fired when the component is destroyed, after OnDestroy.</summary>
        internal event Action destroyed;
        internal void OnDestroyed() => destroyed?.Invoke();

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>Calls the named method on every MonoBehaviour of this object, as the editor does
        /// for OnValidate after an inspector change.</summary>
        public void SendMessage(string methodName)
        {
            // A method that no behaviour defines is skipped silently in this stub, unlike Unity,
            // whose default RequireReceiver option logs an error.
            foreach (var behaviour in gameObject.GetComponents<MonoBehaviour>())
                PlayerLoop.Call(behaviour, methodName);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs the routine to its first yield now; each later step runs one frame after the
        /// last, after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            PlayerLoop.StartCoroutine(this, routine);
            return new Coroutine();
        }
    }

    public sealed class Coroutine { }

    public class Transform : Component
    {
        Transform parentTransform;
        readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Setting the parent keeps the world position and rotation.</summary>
        public Transform parent
        {
            get => parentTransform;
            set
            {
                // World scale is not kept in this stub, unlike Unity, whose parent setter also
                // adjusts localScale.
                var (worldPosition, worldRotation) = (position, rotation);
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                (position, rotation) = (worldPosition, worldRotation);
            }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.ToWorld(localPosition);
            set => localPosition = parent == null ? value : parent.ToLocal(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        /// <summary>Finds a descendant by a slash-separated path of names, e.g. "Rig/Arm".</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        Vector3 ToWorld(Vector3 point)
        {
            var local = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return parent == null ? local : parent.ToWorld(local);
        }

        Vector3 ToLocal(Vector3 point)
        {
            var inParent = parent == null ? point : parent.ToLocal(point);
            var unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }
    }

    /// <summary>
    /// A perspective camera with Unity's matrices: the view matrix looks down -Z (OpenGL
    /// convention) and the projection maps the view frustum to -1..1 clip space.
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        public static Camera main =>
            PlayerLoop.Components().OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Vector3 r = transform.right, u = transform.up, f = transform.forward, p = transform.position;
                return new Matrix4x4(new Num.Matrix4x4(
                    r.x, r.y, r.z, -Vector3.Dot(r, p),
                    u.x, u.y, u.z, -Vector3.Dot(u, p),
                    -f.x, -f.y, -f.z, Vector3.Dot(f, p),
                    0, 0, 0, 1));
            }
        }

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                float f = 1f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f), n = nearClipPlane, far = farClipPlane;
                return new Matrix4x4(new Num.Matrix4x4(
                    f / aspect, 0, 0, 0,
                    0, f, 0, 0,
                    0, 0, (far + n) / (n - far), 2f * far * n / (n - far),
                    0, 0, -1, 0));
            }
        }

        /// <summary>x and y run 0..1 across the view; z is the distance along the camera's forward
        /// axis, negative behind it.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var view = worldToCameraMatrix * new Vector4(position.x, position.y, position.z, 1f);
            var clip = projectionMatrix * view;
            return new Vector3((clip.x / clip.w + 1f) / 2f, (clip.y / clip.w + 1f) / 2f, -view.z);
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class AudioSource : Behaviour { }

    public class Renderer : Component { }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public class Rigidbody : Component { }

    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }
}
