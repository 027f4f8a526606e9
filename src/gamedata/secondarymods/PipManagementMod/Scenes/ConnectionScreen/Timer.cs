/*
 * Shows the whole seconds elapsed since this component was created, using a Stopwatch started at
 * construction; the text is rewritten only when the second count changes.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Diagnostics;

namespace Scenes.ConnectionScreen
{
	internal class Timer : MonoBehaviour
	{
		[SerializeField] private Text timerText;
		private int lastSecondPrinted;
		private Stopwatch timer = Stopwatch.StartNew();

		private void Start()
		{
			timerText.text = "0";
		}

		private void Update()
		{
			if ((int) timer.Elapsed.TotalSeconds != lastSecondPrinted)
			{
				lastSecondPrinted =(int) timer.Elapsed.TotalSeconds;
				timerText.text = lastSecondPrinted.ToString();
			}
		}
	}
}
