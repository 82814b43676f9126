/*
 * Runs KeyControlDirect and KeyControlFiltered on a shown form, with Device.Report injecting
 * reports as the driver callback would. Reports enter on the test thread, but handlers run only
 * while Pump processes the form's messages. Each test therefore reports first and then pumps until
 * its handlers have recorded what it expects. The last test reads the shared worker thread through
 * reflection to check when disposal stops it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace KeyControl.Tests{
	/// <summary>
	/// テスト用: ドライバに登録されたコールバックを呼んでデバイスを演じる
	/// </summary>
	class Device : KeyControlDirect{
		/// <summary>
		/// Report reaches the static wrapper inherited from KeyControlDirect and calls its
		/// OnCalledBack directly, so no Device is ever constructed.
		/// </summary>
		Device() : base(null){}
		public static void Report(uint key, uint action, uint param){
			wrapper.OnCalledBack(key, action, param);
		}
	}

	/// <summary>
	/// 実 Form 上で KeyControlDirect / KeyControlFiltered をドライバ代替とともに動かす
	/// </summary>
	public class KeyControlTests : IDisposable{
		private readonly Form form = new Form();

		public KeyControlTests(){
			// xUnit builds a new instance for each test, so every test gets its own shown form and
			// disposes it afterwards.
			form.Show();
		}
		public void Dispose(){
			form.Dispose();
		}

		/// <summary>
		/// done が真になるか ms が過ぎるまでメッセージを処理する
		/// </summary>
		private static bool Pump(Func<bool> done, int ms = 5000){
			// Returns done() checked once more after the loop; a condition that is always false
			// makes this just process messages for ms milliseconds.
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			while(!done() && DateTime.Now < end){
				Application.DoEvents();
				Thread.Sleep(5);
			}
			return done();
		}

		[Fact]
		public void DirectPassesEveryReportAndTheTickOnTheUIThread(){
			List<string> seen = new List<string>();
			// The filter is created only so that the awaited key 5 tick occurs; InvokeRequired
			// recorded as False shows that each handler ran on the form's thread.
			using(KeyControlFiltered filtered = new KeyControlFiltered(form))
			using(KeyControlDirect direct = new KeyControlDirect(form)){
				direct.OnDirectEvent += (s, e) => seen.Add(e.Key + " " + e.Action + " " + e.Param + " " + form.InvokeRequired);
				Device.Report(3, 1, 2);
				// the release arms the filter's timer, and the worker then ticks as key 5
				Device.Report(3, 2, 2);
				Assert.True(Pump(() => seen.Contains("5 0 0 False")));
				Assert.Equal(new[]{"3 1 2 False", "3 2 2 False"}, seen.GetRange(0, 2));
			}
		}

		[Fact]
		public void ButtonRaisesOneEventAndButton3KeepsOnlyItsFirstSubscriber(){
			int first = 0, second = 0;
			using(KeyControlFiltered filtered = new KeyControlFiltered(form)){
				filtered.OnButton3Pressed += (s, e) => first++;
				filtered.OnButton3Pressed += (s, e) => second++;
				Device.Report(KeyDefs.KEY_BUTTON, KeyDefs.KEY_BUTTON_PRESSED, 3);
				Device.Report(KeyDefs.KEY_BUTTON, KeyDefs.KEY_BUTTON_RELEASED, 3);
				Assert.True(Pump(() => first == 1));
				Pump(() => false, 300);
				Assert.Equal(1, first);
				Assert.Equal(0, second);
			}
		}

		[Fact]
		public void KnobCountsEveryNthStepInTheReportedDirection(){
			List<uint> right = new List<uint>();
			int left = 0;
			using(KeyControlFiltered filtered = new KeyControlFiltered(form, 2)){
				filtered.OnRotateRight += (s, e) => right.Add(e.RotateVal);
				filtered.OnRotateLeft += (s, e) => left++;
				Device.Report(KeyDefs.KEY_ROTATE, KeyDefs.KEY_ROTATE_UP, 0);
				// With a thinning parameter of 2, one step raises nothing even after pumping; the
				// second step raises OnRotateRight with RotateVal 0.
				Pump(() => false, 300);
				Assert.Empty(right);
				Device.Report(KeyDefs.KEY_ROTATE, KeyDefs.KEY_ROTATE_UP, 0);
				Assert.True(Pump(() => right.Count > 0));
				Assert.Equal(0u, right[0]);
				Assert.Equal(0, left);
			}
		}

		[Fact]
		public void DeviceEventCarriesTheStatus(){
			uint status = 0;
			using(KeyControlFiltered filtered = new KeyControlFiltered(form)){
				filtered.OnDeviceEvent += (s, e) => status = e.DeviceStatus;
				Device.Report(KeyDefs.KEY_DEVICE, 0, KeyDefs.KEY_DEVICE_LOST);
				Assert.True(Pump(() => status == KeyDefs.KEY_DEVICE_LOST));
			}
		}

		[Fact]
		public void Led1EventIsOnOnlyForLedOn(){
			List<bool> leds = new List<bool>();
			using(KeyControlFiltered filtered = new KeyControlFiltered(form)){
				filtered.OnLed1SetOn += (s, e) => leds.Add(e.LedOn);
				Device.Report(KeyDefs.KEY_LED, KeyDefs.KEY_LED_ON, KeyDefs.KEY_LED_1);
				Device.Report(KeyDefs.KEY_LED, KeyDefs.KEY_LED_OFF, KeyDefs.KEY_LED_1);
				Assert.True(Pump(() => leds.Count == 2));
				Assert.Equal(new[]{true, false}, leds);
			}
		}

		[Fact]
		public void DeviceCallsReachTheDriver(){
			using(KeyControlDirect direct = new KeyControlDirect(form)){
				Assert.Equal(KeyDefs.KEY_DEVICE_OPENED, direct.GetDeviceStatus());
				Assert.True(direct.SetLEDOn(KeyDefs.KEY_LED_POWER_ON, true));
				Assert.True(direct.RefreshLEDState());
				Assert.True(direct.GetLEDState(KeyDefs.KEY_LED_POWER_ON));
				Assert.True(direct.EnableButton(KeyDefs.KEY_BUTTON_10, true));
				Assert.True(direct.EnableRotate(true));
			}
		}

		/// <summary>
		/// 共有ワーカースレッドを取り出す
		/// </summary>
		private static Thread Worker(){
			// The static field holds an object whose own controlThread field is the Thread; both
			// names are looked up by string, so renaming either makes GetField return null and
			// this throws NullReferenceException.
			object controlThread = typeof(KeyControl).GetField("controlThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			return (Thread)controlThread.GetType().GetField("controlThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controlThread);
		}

		[Fact]
		public void DisposingTheLastInstanceOrTerminatingStopsTheWorker(){
			KeyControlDirect direct = new KeyControlDirect(form);
			KeyControlFiltered filtered = new KeyControlFiltered(form);
			Thread worker = Worker();
			direct.Dispose();
			Assert.True(worker.IsAlive);
			filtered.Dispose();
			// IsAlive is checked right after Dispose, so disposing the last instance must not
			// return before the worker has ended.
			Assert.False(worker.IsAlive);

			direct = new KeyControlDirect(form);
			// The worker is fetched again after the new instance is created, and
			// TerminateKeyControlThread must end it even though direct is still undisposed.
			worker = Worker();
			KeyControl.TerminateKeyControlThread();
			Assert.False(worker.IsAlive);
			direct.Dispose();
		}
	}
}
