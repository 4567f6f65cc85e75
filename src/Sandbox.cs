/*
 * Chains six tweens that move a target along X, then Y, then Z, and back, and lets a slider scrub
 * the whole sequence by setting its playback time every frame.
 */
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using UnityEngine.UI;

public class Sandbox : MonoBehaviour
{
	[SerializeField] private Transform target;
	[SerializeField] private Slider slider;
	private MotionHandle handle;

	void Start()
	{
		var sequence = LSequence.Create();

		sequence = sequence.Append(LMotion.Create(-5f, 5f, 0.5f).BindToPositionX(target))
		 .Append(LMotion.Create(0f, 5f, 0.5f).BindToPositionY(target))
		 .Append(LMotion.Create(-2f, 2f, 1f).BindToPositionZ(target))
		 .Append(LMotion.Create(5f, 0f, 0.5f).BindToPositionX(target))
		 .Append(LMotion.Create(5f, 0f, 0.5f).BindToPositionY(target))
		 .Append(LMotion.Create(2f, 0f, 1f).BindToPositionZ(target));

		handle = sequence.Run().Preserve().AddTo(this);
		
		// Appended durations add up, 0.5+0.5+1+0.5+0.5+1 giving 4 seconds, so the slider spans the
		// full timeline.
		slider.maxValue = (float)handle.TotalDuration;
	}

	void Update()
	{
		handle.Time = slider.value;
	}
}
