using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;

namespace KeyControl{
	public abstract class KeyControl : IDisposable{
		/// <summary>
		/// <para>コントロールススレッド。</para>
		/// <para>KeyDirectManagerからのアクセスも有るので<c><see langword="protected"/></c>で宣言。</para>
		/// </summary>
		protected static KeyControlThread controlThread;
		/// <summary>
		/// <para>キーコントロールモジュールラッパー。</para>
		/// <para>KeyDirectManagerからのアクセスも有るので<c><see langword="protected"/></c>で宣言。</para>
		/// </summary>
		protected static KeyModuleWrapper wrapper;
		/// <summary>
		/// <para>KeyControlユーザー数。</para>
		/// <para>KeyDirectManagerからのアクセスも有るので<c><see langword="protected"/></c>で宣言。</para>
		/// </summary>
		protected static uint classUsers;
		/// <summary>
		/// <para>KeyControlイベント通知。</para>
		/// <para>KeyDirectManagerからのアクセスも有るので<c><see langword="protected"/></c>で宣言。</para>
		/// </summary>
		protected KeyControlEventInvoker eventInvoker;
		/// <summary>
		/// <para>Dispose状態を保持。</para>
		/// <para>KeyDirectManagerからのアクセスも有るので<c><see langword="protected"/></c>で宣言。</para>
		/// </summary>
		protected bool disposed;
		private KeyControlThread.KeyEventCallBack keyEventCallBack;
		private KeyControlThread.SettleEventHandlerCallBack settleEventHandlerCallBack;

		static KeyControl(){
			classUsers = 0;
		}

		/// <summary>
		/// <para>キー入力イベントハンドリング override 用。</para>
		/// <para>出力処理を実装すること。</para>
		/// </summary>
		protected abstract void SettleEventHandler();
		/// <summary>
		/// <para>キー入力イベントの委譲先。</para>
		/// <para>override して使用すること。</para>
		/// </summary>
		/// <param name="key">キー入力結果</param>
		/// <param name="action">キー入力結果</param>
		/// <param name="param">キー入力結果</param>
		protected abstract void HandleKeyInput(uint key, uint action, uint param);

		/// <summary>
		/// コントロールをインスタンス化
		/// </summary>
		/// <param name="receiver">KeyControl からのイベントを受信処理する Control のインスタンス</param>
		protected KeyControl(Control receiver){
			// The thread and wrapper are static and shared by every instance. Only the first
			// instance creates them, and later ones reuse them. classUsers counts the live
			// instances.
			if(classUsers == 0){
				controlThread = new KeyControlThread();
				wrapper = new KeyModuleWrapper();
				// Every hardware callback from the wrapper is queued on the single shared worker
				// thread.
				wrapper.OnCalledBack = new KeyModuleWrapper.KeyModuleCallBack(controlThread.InputKey);
			}
			// Each instance keeps its own invoker, so events go to the Control passed to that
			// instance.
			eventInvoker = new KeyControlEventInvoker(receiver);
			classUsers++;
			disposed = false;
		}

		/// <summary>
		/// <para><c>KeyControl</c>基底クラスからの派生クラスによるリソースを解放し、<c>KeyControl</c>をガーベッジコレクションの対象から除外。</para>
		/// </summary>
		public void Dispose(){
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// リソースの解放処理。
		/// </summary>
		/// <param name="disposing">アンマネージ リソースだけでなくマネージ リソースを解放する場合は <c><see langword="true"/></c>。アンマネージ リソースのみを解放する場合は <c><see langword="false"/></c>。</param>
		protected virtual void Dispose(bool disposing){
			if(!disposed){
				// This runs on both the Dispose and finalizer paths. It detaches this instance's
				// delegates so the shared thread stops calling into it.
				controlThread.UnregisterCallbacks(settleEventHandlerCallBack, keyEventCallBack);

				classUsers--;
				// The shared wrapper and thread are torn down only when the last instance is
				// disposed explicitly. A finalizer-driven release still decrements classUsers but
				// leaves them running.
				if(disposing && classUsers == 0){
					wrapper.Dispose();
					controlThread.Dispose(); 
				}
				disposed = true;
			}
		}

		/// <summary>
		/// デストラクタ。実際には Dispose(false) を呼んで終了処理を委譲
		/// </summary>
		~KeyControl() {
			Dispose(false);
		}

		/// <summary>
		/// BLDRデバイスにおけるキーのステータスを取得
		/// </summary>
		public uint GetDeviceStatus(){
			return KeyModuleWrapper.GetDeviceStatus();
		}
		/// <summary>
		/// BLDRデバイスから、全てのLEDのステータスを読んでキャッシュする
		/// </summary>
		public bool RefreshLEDState(){
			return KeyModuleWrapper.RefreshLEDState();
		}
		/// <summary>
		/// キャッシュされたLEDのステータスを読む
		/// </summary>
		/// <param name="led">LED の対応定数</param>
		/// <returns>ステータス</returns>
		public bool GetLEDState(uint led){
			return KeyModuleWrapper.GetLEDState(led);
		}
		/// <summary>
		/// ボタンイベントを有効にする
		/// </summary>
		/// <param name="button">ボタンの対応定数</param>
		/// <param name="enable"><b>true</b> で有効に、<b>false</b> で無効に設定</param>
		/// <returns>デバイスが複数ある時 <b>false</b></returns>
		public bool EnableButton(uint button, bool enable){
			return KeyModuleWrapper.EnableButton(button, enable);
		}
		/// <summary>
		/// ロータリーイベントを有効にする
		/// </summary>
		/// <param name="enable"><b>true</b> で有効に、<b>false</b> で無効に設定</param>
		/// <returns>デバイスが複数ある時 <b>false</b></returns>
		public bool EnableRotate(bool enable){
			return KeyModuleWrapper.EnableRotate(enable);
		}
		/// <summary>
		/// LEDを任意に点灯
		/// </summary>
		/// <param name="led">LEDの対応定数</param>
		/// <param name="on"><b>true</b> で点灯、<b>false</b> で消灯</param>
		/// <returns>デバイスが複数ある時 <b>false</b></returns>
		public bool SetLEDOn(uint led, bool on){
			return KeyModuleWrapper.SetLEDOn(led, on);
		}
		/// <summary>
		/// キー入力を有効にする。
		/// </summary>
		protected void EnableKeyInput(){
			// The created delegates are kept in fields so the same instances can later be passed
			// to UnregisterCallbacks. Removal from an event needs matching delegates.
			settleEventHandlerCallBack = new KeyControlThread.SettleEventHandlerCallBack(this.SettleEventHandler);
			keyEventCallBack = new KeyControlThread.KeyEventCallBack(this.HandleKeyInput);
			// Until this is called, the instance receives no key input. KeyControlDirect calls it
			// from its constructor.
			controlThread.RegisterCallbacks(settleEventHandlerCallBack, keyEventCallBack);
		}
		/// <summary>
		/// KeyControl により起動されたコントロールスレッドを停止し、終了させる
		/// </summary>
		public static void TerminateKeyControlThread()
		{
			// This stops the shared wrapper and thread regardless of classUsers.
			wrapper.Dispose();
			controlThread.Dispose(); 
		}

		/// <summary>
		/// <para>KeyControlイベント通知。</para>
		/// </summary>
		protected class KeyControlEventInvoker{
			/// <summary>
			/// イベント受け渡し先Control。
			/// </summary>
			protected Control  eventReceiver;
			/// <summary>
			/// コンストラクタ。
			/// </summary>
			/// <param name="receiver">イベント受け渡し先Control。</param>
			public KeyControlEventInvoker(Control receiver){
				this.eventReceiver = receiver;
			}
			/// <summary>
			/// イベント発生時に呼び出すメソッド。
			/// </summary>
			/// <param name="eventDelegate">呼出しイベントデリゲート</param>
			/// <param name="args">イベント引数</param>
			public void InvokeEvent(Delegate eventDelegate, EventArgs args){
				// A null delegate means no subscribers. Nothing is posted.
				if(eventDelegate == null){
					return;
				}
				object [] eventArgs = new object [2];
				eventArgs[0] = this;
				eventArgs[1] = args;
				// Each delegate in the list is queued individually rather than as one multicast
				// call.
				foreach(Delegate callback in eventDelegate.GetInvocationList()){
					try{
						// BeginInvoke posts the call to the receiver's thread and returns at once.
						// Handlers get this invoker as sender and args as the event data. Each
						// subscriber is posted separately, so one post that throws does not stop
						// the rest.
						eventReceiver.BeginInvoke(callback, eventArgs);
					}catch{
						//例外をスローせず処理を続行する。
					}
				}
			}
		}

		/// <summary>
		/// KeyControl スレッドクラス
		///  キー入力処理を行い、キーイベントを発生させる
		///  KeyTriggerだけに依存するとキー操作の速度に処理が左右されるので、
		///  KeyDirectManagerのTimer処理スレッドで行っていたキー入力処理を
		///  別スレッドを立ち上げ下位のモジュールへ移動、処理の簡略化
		/// </summary>
		protected class KeyControlThread : IDisposable{
			#region デリゲート宣言
			/// <summary>
			/// キーイベント処理制御デリゲート
			/// </summary>
			public delegate void KeyEventCallBack(uint key, uint action, uint param);
			/// <summary>
			/// キー入力イベント処理完了を通告するデリゲートクラス
			/// </summary>
			public delegate void SettleEventHandlerCallBack();
			#endregion

			#region フィールド定義
			private event KeyEventCallBack		OnKeyEventCallBack;
			private event SettleEventHandlerCallBack OnSettleEventHandlerCallBack;
			private object					callbackSync;
			protected Thread				controlThread;
			protected Queue					keyQueue;
			protected bool					threadExit;
			protected KeyTimer				keyTimer;
			protected bool					disposed;
			#endregion

			/// <summary>
			/// キーコントロールスレッドクラス　スレッドを作成し、処理を開始する。
			/// </summary>
			public KeyControlThread(){
				keyQueue = new Queue();
				// The tick period is 50 ms. It is used both for the expiry check and as the
				// Monitor.Wait timeout.
				keyTimer = new KeyTimer(50);
				callbackSync = new object();
				controlThread = new Thread(new ThreadStart(ThreadEntry));
				controlThread.Start();
				threadExit = false;
				disposed = false;
			}

			#region Dispose ロジック
			/// <summary>
			/// アンマネージリソースを解放する
			/// </summary>
			public void Dispose(){
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			/// <summary>
			/// リソースの解放処理
			/// </summary>
			protected virtual void Dispose(bool disposing){
				if(!disposed){
					threadExit = true;
					// Setting threadExit alone would not end the worker while it sleeps in
					// Monitor.Wait. Enqueuing a dummy key pulses it awake so the loop re-checks
					// threadExit. KEY_NOP matches no case in ThreadEntry, so no event is raised for
					// it.
					InputKey(KeyDefs.KEY_NOP, 0, 0);
					// Join blocks until ThreadEntry returns. This means callbacks may still run on
					// the worker up to this point.
					controlThread.Join();
					disposed = true;
				}
			}
			/// <summary>
			/// デストラクタ。Dispose(false) を呼んで終了処理を委譲する
			/// </summary>
			~KeyControlThread() {
				Dispose(false);
			}
			#endregion

			/// <summary>
			/// キーイベントを登録する
			/// </summary>
			/// <param name="key">KEY_READの戻り値</param>
			/// <param name="action">KEY_READの戻り値</param>
			/// <param name="param">KEY_READの戻り値</param>
			public void InputKey(uint key, uint action, uint param){
				// The same lock(this) is held by ThreadEntry. Enqueue and Pulse therefore cannot
				// slip between the worker's queue check and its Wait.
				lock(this){
					keyQueue.Enqueue(new KeyInputArgs(key, action, param));
					// Pulse wakes the worker if it is waiting. If it is not waiting, the key stays
					// queued and is handled on the next pass.
					Monitor.Pulse(this);
				}
			}
			/// <summary>
			/// KEY_READを定期的に発行するスレッドを稼動する
			/// </summary>
			public void SetTimer(){
				// The worker's lock is held until Users is raised, so the worker woken below
				// cannot see zero users and go back to the untimed wait.
				lock(this){
					if(keyTimer.Users == 0u){
						// The first user arrives while the worker may be in an untimed Monitor.Wait.
						// The dummy key wakes it so it switches to the timed wait and starts producing
						// ticks.
						InputKey(KeyDefs.KEY_NOP, 0, 0);
					}
					// The timer is enabled while Users is above zero. RestartTimer makes the first
					// tick come one full period after this call.
					keyTimer.Users++;
					keyTimer.RestartTimer();
				}
			}
			/// <summary>
			/// キー入力スレッドを停止する
			/// </summary>
			public void CancelTimer(){
				lock(this){
					keyTimer.Users--;
				}
			}

			/// <summary>
			/// デリゲートの登録
			/// </summary>
			public void RegisterCallbacks(SettleEventHandlerCallBack s, KeyEventCallBack k){
				lock(callbackSync){
					if(s != null){
						OnSettleEventHandlerCallBack += s;
					}
					if(k != null){
						OnKeyEventCallBack += k;
					}
				}
			}
			/// <summary>
			/// デリゲートの登録解除
			/// </summary>
			public void UnregisterCallbacks(SettleEventHandlerCallBack s, KeyEventCallBack k){
				lock(callbackSync){
					if(s != null){
						OnSettleEventHandlerCallBack -= s;
					}
					if(k != null){
						OnKeyEventCallBack -= k;
					}
				}
			}

			/// <summary>
			/// KeyControl のデリゲートを処理する
			/// </summary>
			void RaiseKeyEvent(uint key, uint action, uint param){
				SettleEventHandlerCallBack s;
				KeyEventCallBack k;
				// The delegates are copied under callbackSync and invoked outside it. Register and
				// Unregister from other threads then never change the list in the middle of a
				// raise.
				lock (callbackSync){
					s	=	OnSettleEventHandlerCallBack;
					k	=	OnKeyEventCallBack;
				}
				// The settle callback always runs before the key callback. This lets
				// KeyControlDirect freeze its subscriber list before the key is delivered.
				if (s != null){
					s();
				}
				if (k != null){
					k(key, action, param);
				}
			}

			/// <summary>
			/// KEY_READを定期的に発行するスレッドのエントリポイント
			/// </summary>
			protected void ThreadEntry(){
				while (!threadExit) {
					// Callbacks are raised while this lock is held. InputKey callers on other
					// threads wait until a callback returns.
					lock(this){
						// A steady stream of queued keys never reaches the timed wait. Without
						// this check, ticks would stop while input keeps arriving.
						if(keyTimer.IsTimerEnabled() && keyTimer.IsTimerExpired()){
							RaiseKeyEvent(KeyDefs.KEY_TIMER, 0, 0);
							keyTimer.RestartTimer();
						}
						if(keyQueue.Count > 0){
							KeyInputArgs args = (KeyInputArgs)keyQueue.Dequeue();
							// Only KEY_DEVICE to KEY_LED are forwarded from the queue. Any other key,
							// including the KEY_NOP used to wake the worker, is dequeued and dropped.
							switch (args.Key){
								case KeyDefs.KEY_DEVICE:
									RaiseKeyEvent(args.Key, args.Action, args.Param);
									break;
								case KeyDefs.KEY_ROTATE:
									RaiseKeyEvent(args.Key, args.Action, args.Param);
									break;
								case KeyDefs.KEY_BUTTON:
									RaiseKeyEvent(args.Key, args.Action, args.Param);
									break;
								case KeyDefs.KEY_LED:
									RaiseKeyEvent(args.Key, args.Action, args.Param);
									break;
							}
						} else if(keyTimer.IsTimerEnabled()){
							// Monitor.Wait returns false only when the period passes without a
							// Pulse. That timeout is turned into a tick event, KEY_TIMER. A Pulse from
							// InputKey returns true and just loops to drain the queue.
							if(!Monitor.Wait(this, keyTimer.Period)){
								RaiseKeyEvent(KeyDefs.KEY_TIMER, 0, 0);
								keyTimer.RestartTimer();
							}
						} else {
							Monitor.Wait(this);
						}
					}
				}
			}

			/// <summary>
			/// キーイベント生成用
			/// </summary>
			protected class KeyTimer{
				#region フィールド定義
				protected uint					users;	
				protected readonly int			period;
				protected int					prevTicks;
				#endregion

				public KeyTimer(int initPeriod){
					period = initPeriod;
					users = 0;
				}
				#region プロパティ
				/// <summary>
				/// ユーザ数を取得・書込み
				/// </summary>
				public uint Users{
					get{
						return users;
					}
					set{
						users = value;
					}
				}
				/// <summary>
				/// 周期を取得
				/// </summary>
				public int Period{
					get{
						return period;
					}
				}
				#endregion

				/// <summary>
				/// 利用中か確認
				/// </summary>
				/// <returns>利用中：<b>true</b></returns>
				public bool IsTimerEnabled(){
					if(users > 0){
						return true;
					}else{
						return false;
					}
				}
				/// <summary>
				/// 周期を経過したか確認
				/// </summary>
				/// <returns>経過している：<b>true</b></returns>
				public bool IsTimerExpired(){
					// Environment.TickCount is an int and goes negative after about 24.9 days of
					// uptime. The elapsed time is taken as a wrapping difference, so it stays
					// right across the sign change.
					if(IsTimerEnabled() && unchecked(Environment.TickCount - prevTicks) > period){
						return true;
					}else{
						return false;
					}
				}
				/// <summary>
				/// 周期測定をリスタート
				/// </summary>
				public void RestartTimer(){
					prevTicks = Environment.TickCount;
				}
			}

			/// <summary>
			/// キー入力履歴取得用
			/// </summary>
			protected class KeyInputArgs{
				#region フィールド定義
				private readonly uint keyArg;		//KEY_READの戻り値
				private readonly uint actionArg;		//KEY_READの戻り値
				private readonly uint paramArg;		//KEY_READの戻り値
				#endregion

				#region プロパティ
				/// <summary>
				/// キー対応定数をプロパティ
				/// </summary>
				public uint Key{
					get{
						return keyArg;
					}
				}
				/// <summary>
				/// キーイベントに対応するアクション定数をプロパティ
				/// </summary>
				public uint Action{
					get{
						return actionArg;
					}
				}
				/// <summary>
				/// キー・アクションで予約しているパラメータが定義されていないので０もしくは指定外の値が設定されるパラメータ
				/// </summary>
				public uint Param{
					get{
						return paramArg;
					}
				}
				#endregion
				#region コンストラクタ
				/// <summary>
				/// キー入力履歴用コンストラクタ
				/// </summary>
				public KeyInputArgs(uint key, uint action, uint param){
					this.keyArg = key;
					this.actionArg = action;
					this.paramArg = param;
				}
				#endregion
			}
		}
	}



	/// <summary>
	/// Keyイベントを DirectEvent で受け取れるサンプルクラス For C#
	/// </summary>
	public class KeyControlDirect: KeyControl{
		/// <summary>
		/// OnDirectEvent で使われる Handler
		/// </summary>
		public delegate void DirectEventHandler(object sender, DirectEventArgs args);
		/// <summary>
		/// OnDirectEvnt に渡す EventArgs
		/// </summary>
		public class DirectEventArgs : EventArgs {
			private readonly uint keyArg;
			private readonly uint actionArg;
			private readonly uint paramArg;
			/// <summary>
			/// コンストラクタ
			/// </summary>
			/// <param name="key">キー入力結果</param>
			/// <param name="action">キー入力結果</param>
			/// <param name="param">キー入力結果</param>
			public DirectEventArgs(uint key, uint action, uint param){
				keyArg = key;
				actionArg = action;
				paramArg = param;
			}
			/// <summary>
			/// キー入力結果
			/// </summary>
			public uint Key {
				get {
					return keyArg;
				}
			}
			/// <summary>
			/// キー入力結果
			/// </summary>
			public uint Action {
				get {
					return actionArg;
				}
			}
			/// <summary>
			/// キー入力結果
			/// </summary>
			public uint Param {
				get {
					return paramArg;
				}
			}
		}
		private event DirectEventHandler directEvent; 
		private event DirectEventHandler settledDirectEvent; 
		/// <summary>
		/// Key が押されるとこのイベントが呼ばれる
		/// </summary>
		public event DirectEventHandler OnDirectEvent {
			add {
				this.directEvent += value;
			}
			remove {
				this.directEvent -= value;
			}
		}
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="receiver">Keyイベントを受け取る窓</param>
		public KeyControlDirect(Control receiver) : base(receiver){
			this.EnableKeyInput();
		}
		/// <summary>
		/// Key入力が完了した時のイベントハンドラ
		/// </summary>
		protected override void SettleEventHandler() {
			// The subscriber list is cloned at settle time. Handlers added or removed after this
			// point only affect the next key, not the one being delivered.
			settledDirectEvent = directEvent != null ? (DirectEventHandler)directEvent.Clone() : null;
		}
		/// <summary>
		/// Keyが押された時のイベントハンドラ
		/// </summary>
		/// <param name="key">キー入力結果</param>
		/// <param name="action">キー入力結果</param>
		/// <param name="param">キー入力結果</param>
		protected override void HandleKeyInput(uint key, uint action, uint param) {
			// This runs on the worker thread. The actual handlers run later on the receiver's UI
			// thread via BeginInvoke.
			eventInvoker.InvokeEvent(settledDirectEvent, new DirectEventArgs(key, action, param));
		}
	}

}
