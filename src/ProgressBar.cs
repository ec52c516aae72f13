/*
 * Wraps Unity's editor progress bar: Open stores the title and whether a cancel button is shown,
 * Update redraws the bar under that title and, when cancelable, records the cancel state, and
 * Close removes the bar.
 */
using UnityEngine;
using UnityEditor;

namespace ValreVio
{
	public sealed class ProgressBar
	{
		private string m_progressTitle = "";
		private float m_position = 0;

		private bool m_cancelable = false;
		private bool m_canceled = false;
		public bool Canceled{ get{ return m_canceled; } }

		public void Open( string title, string info, float initialPosition, bool cancelable )
		{
			m_progressTitle = title;
			m_position = initialPosition;
			m_cancelable = cancelable;
			// Reset so that a cancel from an earlier Open does not carry over.
			m_canceled = false;
			if( m_cancelable )
				EditorUtility.DisplayCancelableProgressBar( title, info, initialPosition );
			else
				EditorUtility.DisplayProgressBar( title, info, initialPosition );
		}

		public void Open( string title, string info, float initialPosition )
		{
			// This overload always shows a cancel button.
			Open( title, info, initialPosition, true );
		}

		public void Update( string info, float position )
		{
			m_position = position;
			// Only the cancelable bar reports a click; otherwise Canceled keeps its current value.
			if( m_cancelable )
				m_canceled = EditorUtility.DisplayCancelableProgressBar( m_progressTitle, info, position );
			else
				EditorUtility.DisplayProgressBar( m_progressTitle, info, position );
		}

		public void Update( string info, float position, ref bool canceled )
		{
			m_position = position;
			if( m_cancelable )
				m_canceled = EditorUtility.DisplayCancelableProgressBar( m_progressTitle, info, position );
			else
				EditorUtility.DisplayProgressBar( m_progressTitle, info, position );

			// Also copies the flag into the caller's variable.
			canceled = m_canceled;
		}

		public float Position()
		{
			return m_position;
		}

		public void Close()
		{
			// The bar stays on screen until this runs.
			EditorUtility.ClearProgressBar();
		}
	}
}
