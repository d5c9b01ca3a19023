/*
 * Forwards hook installation and removal to a native helper DLL through P/Invoke, with each public
 * static method passing its arguments unchanged to a private stdcall extern. The marshaler keeps a
 * delegate passed as a callback alive only for the call itself, so the caller must hold a
 * reference for as long as the hook stays installed.
 */
using System;
using System.Runtime.InteropServices;

namespace GlobalHooksDispatcher
{
	public class NativeGlobalHooksDispatcher
	{
		// high level wrappers for the P/invoke stuff to keep the complexity away

		[Flags]
		public enum SubscribeFlag
		{
			/// <summary>
			/// Being zero, this is the value that results when no other flag is set.
			/// </summary>
			WINEVENT_OUTOFCONTEXT = 0,
			WINEVENT_SKIPOWNPROCESS = 2,
		}

		/// <summary>
		/// Callback passed to FSSetWindowsHookEx; its return value goes back to the native caller
		/// unchanged.
		/// </summary>
		public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

		public delegate void WinEventProc(
			IntPtr winEventHook,
			uint eventId,
			IntPtr hwnd,
			int idObject,
			int idChild,
			uint eventThread,
			uint eventTime);

		/// <summary>
		/// dwFlags is declared as int, so SubscribeFlag values need an explicit cast when passed
		/// in.
		/// </summary>
		[DllImport("Interop.GlobalHooksDispatcher.dll",
			EntryPoint = "FS_SetWinEventHook",
			CharSet = CharSet.Unicode,
			CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr FS_SetWinEventHook(
			[In] int eventMin,
			[In] int eventMax,
			[In] IntPtr hmodWinEventProc,
			[In] WinEventProc pfnWinEventProc,
			uint idProcess,
			[In] uint idThread,
			[In] int dwFlags);

		public static IntPtr FSSetWinEventHook(
			int eventMin,
			int eventMax,
			IntPtr hmodWinEventProc,
			WinEventProc pfnWinEventProc,
			uint idProcess,
			uint idThread,
			int dwFlags)
		{
			return FS_SetWinEventHook(
				eventMin,
				eventMax,
				hmodWinEventProc,
				pfnWinEventProc,
				idProcess,
				idThread,
				dwFlags);
		}

		[DllImport("Interop.GlobalHooksDispatcher.dll",
			EntryPoint = "FS_UnhookWinEvent",
			CharSet = CharSet.Unicode,
			CallingConvention = CallingConvention.StdCall)]
		private static extern bool FS_UnhookWinEvent([In] IntPtr hWinEventHook);

		/// <summary>
		/// The native result is marshaled as a Win32 BOOL, so false means unhooking failed.
		/// </summary>
		public static bool FSUnhookWinEvent(IntPtr hWinEventHook)
		{
			return FS_UnhookWinEvent(hWinEventHook);
		}

		[DllImport("Interop.GlobalHooksDispatcher.dll",
			EntryPoint = "FS_SetWindowsHookEx",
			CharSet = CharSet.Unicode,
			CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr FS_SetWindowsHookEx(
			[In] int idHook,
			[In] HookProc lpfn,
			[In] IntPtr hInstance,
			[In] int threadId);

		public static IntPtr FSSetWindowsHookEx(
			int idHook,
			HookProc lpfn,
			IntPtr hInstance,
			int threadId)
		{
			return FS_SetWindowsHookEx(idHook, lpfn, hInstance, threadId);
		}

		[DllImport("Interop.GlobalHooksDispatcher.dll",
			EntryPoint = "FS_UnhookWindowsHookEx",
			CharSet = CharSet.Unicode,
			CallingConvention = CallingConvention.StdCall)]
		private static extern bool FS_UnhookWindowsHookEx(IntPtr idHook);

		public static bool FSUnhookWindowsHookEx(IntPtr idHook)
		{
			return FS_UnhookWindowsHookEx(idHook);
		}
	}
}
