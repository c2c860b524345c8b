using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace HipEye2
{
	/// <summary>
	///  Каталог открытых окон в приложении.
	/// </summary>
	public static class ActiveWindows
	{
		/// <summary> Словарь открытых приложением окон </summary>
		static readonly Dictionary<string,Window> windows = new Dictionary<string,Window>();

		/// <summary> Словарь пунктов контекстного меню, вызываемого нажатием на значок приложения </summary>
		static readonly Dictionary<string,ToolStripMenuItem> menuItems = new Dictionary<string,ToolStripMenuItem>();

		/// <summary> Флаг блокирования автоматического добавления/удаления окон в каталог окон приложения </summary>
		static bool locked = false;

		/// <summary>
		///  Перевести фокус ввода на окно windowId.
		/// </summary>
		public static bool SetFocus(string windowId)
		{
			Window w;
			// A missing id leaves w null, so unknown ids return false rather than throwing.
			windows.TryGetValue(windowId,out w);
			if(w!=null){
				w.Focus();
				return true;
			}
			return false;
		}

		/// <summary>
		///  Получить доступ к окну, зарегистрированному под идентификатором windowId.
		/// </summary>
		public static Window GetWindow(string windowId)
		{
			Window w;
			windows.TryGetValue(windowId,out w);
			return w;
		}

		/// <summary>
		///  Добавить окно в каталог под идентификатором windowId.
		/// </summary>
		public static void AddWindow(Window wnd, string windowId)
		{
			// While CloseAll or FocusAll is enumerating, the registry is left unchanged, but the
			// menu item is still ticked.
			if(!locked){
				// The indexer replaces a window already stored under the same id instead of
				// throwing.
				windows[windowId]=wnd;
			}
			CheckItem(windowId,true);
		}

		/// <summary>
		///  Удалить окно.
		/// </summary>
		public static void RemoveWindow(string windowId)
		{
			// While locked the entry stays, yet the menu tick is cleared, so registry and menu can
			// briefly disagree.
			if(!locked){
				windows.Remove(windowId);
			}
			CheckItem(windowId,false);
		}

		/// <summary>
		///  Закрыть окно.
		/// </summary>
		public static void CloseWindow(string windowId)
		{
			Window w;
			windows.TryGetValue(windowId,out w);
			if(w!=null){
				w.Close();
			}
		}

		/// <summary>
		///  Закрыть все.
		/// </summary>
		public static void CloseAll()
		{
			// Close lets a window's closing handler call RemoveWindow, which would change the
			// dictionary during the loop and make the enumerator throw; the lock turns that into a
			// no-op, and the entries are cleared in one step afterwards.
			locked=true;
			foreach(Window w in windows.Values){
				w.Close();
			}
			locked=false;
			windows.Clear();
		}
		/// <summary>
		///  Перевести фокус ввода на все окна.
		/// </summary>
		public static void FocusAll()
		{
			// Locked in case a focus handler adds or removes a window, which would otherwise
			// change the dictionary during enumeration.
			locked=true;
			foreach(Window w in windows.Values){
				w.Focus();
			}
			locked=false;
		}

		/// <summary>
		///  Получить количество открытых окон.
		/// </summary>
		public static int Count {
			get {
				return windows.Count;
			}
		}

		#region Специализированные свойства

		private static Window settingsWindow;

		/// <summary>
		///  Перевести фокус ввода на окно настроек.
		/// </summary>
		public static bool FocusSettingsWindow()
		{
			if(settingsWindow!=null){
				settingsWindow.Focus();
				return true;
			}
			return false;
		}

		/// <summary>
		///  Запомнить окно настроек.
		/// </summary>
		public static void RegisterSettingsWindow(Window wnd)
		{
			settingsWindow = wnd;
		}

		/// <summary>
		///  Забыть окно настроек.
		/// </summary>
		public static void UnregisterSettingsWindow()
		{
			settingsWindow = null;
		}

		private static Window monitoringWindow;

		/// <summary>
		///  Открыто ли окно мониторинга.
		/// </summary>
		public static bool IsMonitoringWindowOpen()
		{
			return !(monitoringWindow == null);
		}

		/// <summary>
		///  Перевести фокус ввода на окно мониторинга.
		/// </summary>
		public static bool FocusMonitoringWindow()
		{
			if(monitoringWindow!=null){
				monitoringWindow.Focus();
				return true;
			}
			return false;
		}

		/// <summary>
		///  Запомнить окно мониторинга.
		/// </summary>
		public static void RegisterMonitoringWindow(Window wnd)
		{
			monitoringWindow = wnd;
		}

		/// <summary>
		///  Забыть окно мониторинга.
		/// </summary>
		public static void UnregisterMonitoringWindow()
		{
			monitoringWindow = null;
		}

		/// <summary>
		///  Перезапустить окно мониторинга так, чтобы оно было в той же позиции.
		/// </summary>
		public static void RestartMonitoringWindow()
		{
			if(monitoringWindow!=null){
				double top = monitoringWindow.Top;
				double left = monitoringWindow.Left;
				// Taken before Close, so the instance used to reopen is fixed before any closing
				// handler runs.
				MainWindow wnd = MainWindow.Instance;
				monitoringWindow.Close();
				wnd.ShowMonitoringWindow();
				// Closing is expected to unregister the old window and ShowMonitoringWindow to
				// register a new one; if nothing was registered again, the saved position is
				// dropped.
				if(monitoringWindow!=null){
					monitoringWindow.Top = top;
					monitoringWindow.Left = left;
				}
			}
		}
		#endregion

		#region Работа с контекстным меню

		/// <summary>
		///  Пометить флажком или снять флажок с пункта меню под идентификатором id.
		/// </summary>
		public static void CheckItem(string id, bool check)
		{
			ToolStripMenuItem item;
			// An id with no menu item is ignored silently.
			menuItems.TryGetValue(id,out item);
			if(item!=null){
				item.Checked = check;
			}
		}

		/// <summary>
		///  Зарегистрировать пункт меню под идентификатором id.
		/// </summary>
		public static bool RegisterMenuItem(string id, ToolStripMenuItem item)
		{
			ToolStripMenuItem i;
			menuItems.TryGetValue(id,out i);
			// The first item registered under an id is kept; a duplicate returns false and leaves
			// it in place.
			if(i!=null){
				return false;
			}
			menuItems.Add(id,item);
			return true;
		}

		/// <summary>
		///  Удалить все пункты меню.
		/// </summary>
		public static void UnregisterAllMenuItems()
		{
			menuItems.Clear();
		}
		#endregion
	}
}
