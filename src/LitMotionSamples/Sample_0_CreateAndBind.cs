using LitMotion;
using UnityEngine;
using UnityEngine.UI;
using LitMotion.Extensions;

namespace LitMotionSamples
{
    public class Sample_0_CreateAndBind : MonoBehaviour
    {
        // Serialize fields to set from the inspector.
        //
        // シリアライズフィールドを定義してインスペクタから設定できるようにする。
        [SerializeField]
        Transform targetTransform = default;

        [SerializeField]
        SpriteRenderer targetSpriteRenderer = default;

        [SerializeField]
        Text targetText = default;

        /// <summary>
        /// All three motions start at once and run for five seconds. No handles are kept, so
        /// nothing here cancels them.
        /// </summary>
        void Start()
        {
            // Create a motion and bind it to a GameObject.
            //
            // モーションを作成し、ゲームオブジェクトにバインドする。
            LMotion.Create(-5f, 5f, 5f)
                .BindToPositionX(targetTransform);

            // Blends from red to blue over the same five seconds as the position.
            LMotion.Create(Color.red, Color.blue, 5f)
                .BindToColor(targetSpriteRenderer);

            // Create a motion with a callback and bind it to a lambda function.
            //
            // コールバック持ちモーションを作成し、ラムダ関数にバインドする。
            LMotion.Create(0f, 10f, 5f)
                .Bind(x => targetText.text = x.ToString());
        }
    }
}
