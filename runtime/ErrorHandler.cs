using System;
using UnityEngine;

namespace ValreVio
{
	public static class ErrorHandler
	{
		/// <summary>
		/// Logs the exception and stops the manager; disable also turns the manager off, so it
		/// stays stopped until the user enables it again.
		/// </summary>
		public static void ErrorShutdown(Exception exception, bool disable)
		{
			Debug.LogError("[ValreVio] " + exception.Message + "\n" + exception.StackTrace);

			var manager = ValreVioManagerBase.Instance;
			if (manager != null)
			{
				manager.InternalStop();
				if (disable)
					manager.enabled = false;
			}
		}
	}
}
