// Stand-in for the manager's runtime renderer, which is not rebuilt here: it keeps only the state
// the editor reads (started, reset and the editor runtimes); what the renderer would take in
// (shader parameters, the game view reference, the editor camera) is dropped.
using UnityEngine;

namespace ValreVio
{
	public partial class ValreVioManagerBase
	{
		private bool m_started;
		private bool m_isReset;
		private EditorRuntime m_editorRuntime;
		private EditorCameraRuntime m_editorCameraRuntime;

		public bool Started { get { return m_started; } }
		public bool IsReset { get { return m_isReset; } }
		public EditorRuntime EditorRuntime { get { return m_editorRuntime; } }
		public EditorCameraRuntime EditorCameraRuntime { get { return m_editorCameraRuntime; } }

		public void InternalStart()
		{
			m_started = true;
			m_isReset = false;
			m_editorRuntime = new EditorRuntime();
			m_editorCameraRuntime = new EditorCameraRuntime();
		}

		public void InternalStop()
		{
			m_started = false;
			m_editorRuntime = null;
			m_editorCameraRuntime = null;
		}

		public void Reset()
		{
			InternalStop();
			m_isReset = true;
		}

		public void ResetGlobalShaderParams()
		{
		}

		public void SignalGameViewAsEditorReference(bool gameView)
		{
		}
	}

	public class EditorRuntime
	{
	}

	public class EditorCameraRuntime
	{
		public void UpdateEditorCameraProperties(Camera camera, EditorRuntime runtime)
		{
		}
	}
}
