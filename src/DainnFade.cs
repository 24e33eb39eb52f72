using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A line that widens in over <see cref="Grow"/>, fades out over the last
/// part of its <see cref="Life"/>, then destroys itself.
/// </summary>
internal sealed class DainnFade : MonoBehaviour
{
	internal float Grow = 0.08f, Life = 1f, Width = 0.02f;
	internal Color Tone = Color.red;
	private float _born;
	private LineRenderer _line;

	private void Start()
	{
		_born = Time.time;
		_line = GetComponent<LineRenderer>();
	}

	private void Update()
	{
		var age = Time.time - _born;
		if (age >= Life)
		{
			Destroy(gameObject);
			return;
		}

		if (_line == null)
		{
			return;
		}

		// Grows to full width over Grow seconds. The 0.01 floor keeps a zero Grow from dividing by
		// zero.
		var widen = Mathf.Clamp01(age / Mathf.Max(0.01f, Grow));
		// Fully opaque for the first 55% of Life, then fades to clear over the remaining 45%. With
		// a Life of 1 s, alpha is 0.5 at 0.775 s.
		var live = 1f - Mathf.Clamp01((age - Life * 0.55f) / Mathf.Max(0.01f, Life * 0.45f));
		_line.widthMultiplier = Width * widen;
		var tone = Tone;
		tone.a = live;
		_line.startColor = tone;
		_line.endColor = tone;
	}

	private void OnDestroy()
	{
		if (_line != null && _line.sharedMaterial != null)
		{
			// The line is given its own material, so it is destroyed along with the object instead
			// of lingering.
			Destroy(_line.sharedMaterial);
		}
	}
}
