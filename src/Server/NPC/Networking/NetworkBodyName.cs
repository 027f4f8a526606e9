/*
 * Billboard name label. AttachTo places an instance of a loaded prefab, carrying the name text,
 * 1.2 units above a body, and Update turns it every frame so it faces directly away from the
 * camera.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class NetworkBodyName : MonoBehaviour
{
	private void Update()
	{
		this.LookAtPlayer();
	}

	private void LookAtPlayer()
	{
		Vector3 vector = PlayerBody.PositionFakeCamera - base.transform.position;
		base.transform.LookAt(base.transform.position - vector, Vector3.up);
	}

	public static void AttachTo(GameObject networkBody, string name)
	{
		if (prefab == null)
		{
			prefab = (Resources.Load<GameObject>("NetworkBodyNamePrefab"));
		}
		GameObject child = UnityEngine.Object.Instantiate(prefab);
		child.GetComponentInChildren<Text>(true).text = name;
		child.transform.SetParent(networkBody.transform);
		child.transform.localPosition = new Vector3(0f, 1.2f, 0f);
	}

	private static GameObject prefab;
}
