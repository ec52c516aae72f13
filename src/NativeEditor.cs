using System;
using System.Runtime.InteropServices;

namespace ValreVio
{
	public sealed class NativeEditor
	{
		public const string Module = "ValreVioNativeEditor";

		/// <summary>
		/// Pack = 1 with no padding: four UInt32, two Int64 and one UInt32 values, 36 bytes, matching the
		/// native layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct BuildStateDesc
		{
			public UInt32 state;
			public UInt32 error;
			public UInt32 pageCount;
			public UInt32 pageTotalCount;
			public Int64 compressedSize;
			public Int64 blockCount;
			public UInt32 userCanceled;
		};

		public enum BuildState
		{
			/// <summary>
			/// Order gives the numeric values 0..3 that are compared against BuildStateDesc.state.
			/// </summary>
			STATE_STARTING,
			STATE_REMOVING,
			STATE_ADDING,
			STATE_FINISHED,
		};

		[DllImport(Module)]
		public static extern Int32 PageBuilder_Start(string buildOrder);

		[DllImport(Module)]
		public static extern Int32 PageBuilder_UpdateState(ref BuildStateDesc stats, UInt32 canceled);

		[DllImport(Module)]
		public static extern void PageBuilder_Finish(ref BuildStateDesc stats);
	}
}
