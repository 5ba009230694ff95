/*
 * Replays the attached particle system each time its GameObject is enabled, if a particle system
 * is present.
 */
using UnityEngine;

public class PlayEffectOnEnable : MonoBehaviour
{
	private ParticleSystem ps;

	private void Awake()
	{
		ps = GetComponent<ParticleSystem>();
	}

	private void OnEnable()
	{
		if (ps != null)
			ps.Play();
	}
}
