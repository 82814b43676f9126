/*
 * Opens a window that lists, and also prints to standard output, one line per event raised by a
 * KeyControlDirect and a KeyControlFiltered on the same form. The constructor adds the list before
 * subscribing any handler, because every handler writes through Write. It then turns the power LED
 * on, refreshes, and logs the device status and lamp state once. Closing the form disposes both
 * controls.
 */
using System;
using System.Windows.Forms;

namespace KeyControl{
	/// <summary>
	/// KeyControl のサンプル。受け取ったイベントを一覧と標準出力に一行ずつ書く
	/// </summary>
	public class ExampleForm : Form{
		private readonly ListBox list;
		private readonly KeyControlFiltered filtered;
		private readonly KeyControlDirect direct;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="args">最初の引数があれば間引きパラメータ</param>
		public ExampleForm(string[] args){
			list = new ListBox();
			list.Dock = DockStyle.Fill;
			Controls.Add(list);

			// With no argument the parameterless constructor is used; otherwise args[0] must parse
			// as a uint, or the constructor throws before the window appears.
			filtered = args.Length > 0 ? new KeyControlFiltered(this, uint.Parse(args[0])) : new KeyControlFiltered(this);
			direct = new KeyControlDirect(this);
			// Direct events are logged as the raw key, action and param numbers, without
			// filtering.
			direct.OnDirectEvent += (s, e) => Write("direct " + e.Key + " " + e.Action + " " + e.Param);
			filtered.OnButton1Pressed += (s, e) => Write("button 1");
			filtered.OnButton2Pressed += (s, e) => Write("button 2");
			filtered.OnButton3Pressed += (s, e) => Write("button 3");
			filtered.OnButton4Pressed += (s, e) => Write("button 4");
			filtered.OnButton5Pressed += (s, e) => Write("button 5");
			filtered.OnButton6Pressed += (s, e) => Write("button 6");
			filtered.OnButton7Pressed += (s, e) => Write("button 7");
			filtered.OnButton8Pressed += (s, e) => Write("button 8");
			filtered.OnButton9Pressed += (s, e) => Write("button 9");
			filtered.OnButton10Pressed += (s, e) => Write("button 10");
			filtered.OnRotateRight += (s, e) => Write("rotate right " + e.RotateVal);
			filtered.OnRotateLeft += (s, e) => Write("rotate left " + e.RotateVal);
			filtered.OnDeviceEvent += (s, e) => Write("device " + e.DeviceStatus);
			filtered.OnLed1SetOn += (s, e) => Write("led1 " + (e.LedOn ? "on" : "off"));

			filtered.SetLEDOn(KeyDefs.KEY_LED_POWER_ON, true);
			filtered.RefreshLEDState();
			Write("device status " + filtered.GetDeviceStatus() + ", power lamp " + (filtered.GetLEDState(KeyDefs.KEY_LED_POWER_ON) ? "on" : "off"));

			// 最後のインスタンスを Dispose するとワーカースレッドが止まり、プロセスが終われる
			FormClosed += (s, e) => {
				direct.Dispose();
				filtered.Dispose();
			};
		}

		/// <summary>
		/// 一覧と標準出力に一行書く
		/// </summary>
		private void Write(string line){
			list.Items.Add(line);
			Console.WriteLine(line);
		}

		/// <summary>
		/// Windows Forms needs the UI thread in a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main(string[] args){
			Application.Run(new ExampleForm(args));
		}
	}
}
