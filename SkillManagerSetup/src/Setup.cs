/*
 * Runs a single Windows Forms window that installs this executable and an embedded client into a
 * per-user folder, places a desktop shortcut, and then drives the client as a child process to
 * activate the PC and list its skills. The paths are static fields set from Updater.Home when the
 * class is first used, and the installed flag is true when the running executable is the installed
 * copy. RefreshState is the hub: it installs if needed, refreshes the client, runs "sync" and,
 * when a code was typed, "activate", then shows either the activation box or the skill cards. Run
 * sends one command and returns the client's JSON reply from standard output. Started with the
 * single argument --install, the same install steps run with no window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

class Setup : Form
{
	/// <summary>
	/// faces holds fonts loaded from memory. buffers keeps their pinned byte arrays at a fixed
	/// address while the collection may read them, and no handle is ever freed.
	/// </summary>
	static readonly System.Drawing.Text.PrivateFontCollection faces = new System.Drawing.Text.PrivateFontCollection();
	static readonly List<GCHandle> buffers = new List<GCHandle>();

	/// <summary>
	/// Copies the embedded resource name + ".ttf" into a pinned array and adds it to faces. It then
	/// returns the family whose English (LCID 1033) name matches. Any name other than the two named
	/// cases maps to the regular mono family, and First throws if no family matches.
	/// </summary>
	static FontFamily LoadFace(string name)
	{
		using (Stream s = Assembly.GetExecutingAssembly()
			.GetManifestResourceStream(name + ".ttf"))
		using (MemoryStream m = new MemoryStream())
		{
			s.CopyTo(m);
			GCHandle h = GCHandle.Alloc(m.ToArray(), GCHandleType.Pinned);
			buffers.Add(h);
			faces.AddMemoryFont(h.AddrOfPinnedObject(), (int)m.Length);
			string family = name == "Manrope-Bold" ? "Manrope"
				: name == "IBMPlexMono-SemiBold" ? "IBM Plex Mono SemiBold" : "IBM Plex Mono";
			// libgdiplus names the SemiBold face by its typographic family only.
			return faces.Families.FirstOrDefault(
				f => f.GetName(1033) == family) ?? faces.Families.First(
				f => f.GetName(1033) + " SemiBold" == family);
		}
	}

	/// <summary>
	/// Static initializers run in declaration order, so these three must stay below faces and
	/// buffers, or LoadFace would use collections that are still null.
	/// </summary>
	static readonly FontFamily mono = LoadFace("IBMPlexMono-Regular");
	static readonly FontFamily strong = LoadFace("IBMPlexMono-SemiBold");
	static readonly FontFamily heading = LoadFace("Manrope-Bold");

	/// <summary>
	/// Image.FromStream needs its stream to stay open, so the image is copied into a new Bitmap
	/// that outlives the disposed resource stream.
	/// </summary>
	static Image Logo(string theme)
	{
		using (Stream s = Assembly.GetExecutingAssembly()
			.GetManifestResourceStream(theme))
		using (Image original = Image.FromStream(s))
		{
			return new Bitmap(original);
		}
	}

	readonly PictureBox logo = new PictureBox();
	readonly Image darkLogo = Logo("dark");
	readonly Image lightLogo = Logo("light");
	/// <summary>
	/// An instance initializer, so the static self and app are already set. The comparison ignores
	/// case.
	/// </summary>
	bool installed = self.Equals(app, StringComparison.OrdinalIgnoreCase);
	readonly Label title = new Label();
	readonly Label detail = new Label();
	readonly Label foot = new Label();
	readonly Label tag = new Label();
	readonly Button next = new Button();
	readonly Button close = new Button();
	readonly Button theme = new Button();
	readonly TextBox activation = new TextBox();
	readonly Panel list = new Panel();
	static string home = Updater.Home;
	static string legacy = Path.Combine(home, "Skill Manager.exe");
	/// <summary>
	/// The legacy file name wins if it is already present. Otherwise the app is installed as
	/// TIP.exe in the same folder.
	/// </summary>
	static string app = File.Exists(legacy)
		? legacy : Path.Combine(home, "TIP.exe");
	static string exe = Path.Combine(home, "SkillClient.exe");
	static string self = Application.ExecutablePath;
	float scale = 1f;
	bool busy;
	bool light;
	Catalog catalog;
	Color ink;
	Color muted;
	Color accent;
	Color card;
	Color good;

	Setup()
	{
		Text = "TIP";
		Font = new Font(mono, 10f);
		Icon = Icon.ExtractAssociatedIcon(self);
		// The factor is the horizontal DPI over 96. At 144 DPI it is 1.5, so S(540) gives 810
		// pixels. With AutoScaleMode.None, WinForms does not scale the layout a second time.
		using (Graphics g = CreateGraphics())
			scale = g.DpiX / 96f;
		AutoScaleMode = AutoScaleMode.None;
		ClientSize = new Size(S(540), S(570));
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		logo.SetBounds(S(27), S(19), S(77), S(30));
		logo.SizeMode = PictureBoxSizeMode.Zoom;
		logo.AccessibleName = "TIP";
		Controls.Add(logo);
		LabelAt(this, tag, "/   CODEX", 122, 25, 235, 26, 10f);
		LabelAt(this, title, installed
			? "Проверяем подписки" : "Подключить скиллы", 25, 65, 496, 45,
			20f, true);
		LabelAt(this, detail, installed ? ""
			: "Установите TIP в текущем профиле Windows. " +
			  "Подписки этого ПК сохранятся.", 27, 111, 484, 56, 10f);
		list.SetBounds(S(26), S(170), S(488), S(240));
		Controls.Add(list);
		activation.SetBounds(S(27), S(198), S(486), S(45));
		activation.Font = new Font("Consolas", 15f);
		// 36 characters leave room for the dashes or spaces that RefreshState strips before it
		// checks for 24 hex digits.
		activation.MaxLength = 36;
		activation.CharacterCasing = CharacterCasing.Upper;
		activation.AccessibleName = "Код активации";
		activation.Visible = false;
		Controls.Add(activation);
		activation.BringToFront();
		LabelAt(this, foot,
			"TIP передаёт серверу имя ПК при активации, открытый ключ " +
			"и числа для расчётов. Файлы остаются на ПК.", 27, 419, 485, 75, 10f);
		ButtonAt(next, installed ? "Обновить" : "Установить и открыть",
			26, 498, 300, 48);
		ButtonAt(close, "Закрыть", 338, 498, 176, 48);
		ButtonAt(theme, "", 379, 19, 135, 32);
		// A missing value reads as 0 and keeps the dark theme. Any registry error is swallowed
		// with the same result.
		try
		{
			light = Convert.ToInt32(Registry.GetValue(
				@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
				"AppsUseLightTheme", 0)) != 0;
		}
		catch { }
		theme.Click += delegate { light = !light; PaintTheme(); };
		PaintTheme();
		close.Click += delegate { Close(); };
		AcceptButton = next;
		next.Click += async delegate { await RefreshState(); };
		// The fade is skipped when menu animation is off or high contrast is on. When it runs,
		// opacity starts at 0.1 and rises by 0.1 every 16 ms, so it reaches 1 after about nine
		// ticks.
		bool fade = SystemInformation.IsMenuAnimationEnabled &&
			!SystemInformation.HighContrast;
		if (fade) Opacity = 0.1;
		Shown += async delegate
		{
			if (fade)
			{
				Timer animation = new Timer { Interval = 16 };
				animation.Tick += delegate
				{
					if (IsDisposed || Opacity >= 0.99)
					{
						animation.Stop();
						animation.Dispose();
					}
					else Opacity = Math.Min(1, Opacity + 0.1);
				};
				animation.Start();
			}
			// An installed copy checks subscriptions as soon as it is shown. A fresh run waits for
			// the user to press the button.
			if (installed) await RefreshState();
		};
	}

	/// <summary>
	/// Layout numbers are written in 96-DPI units and rounded after scaling. At a scale of 1.25,
	/// S(27) is 33.75, which rounds to 34.
	/// </summary>
	int S(int n) { return (int)Math.Round(n * scale); }

	/// <summary>
	/// Places and styles a label on any parent, so the rows in list can use it too. UseMnemonic is
	/// off so that an ampersand in text shows as itself.
	/// </summary>
	void LabelAt(Control parent, Label l, string text,
		int x, int y, int w, int h, float size, bool bold = false)
	{
		l.SetBounds(S(x), S(y), S(w), S(h));
		l.Text = text;
		l.Font = bold ? new Font(heading, size, FontStyle.Bold)
			: new Font(mono, size);
		l.UseCompatibleTextRendering = true;
		l.UseMnemonic = false;
		l.AutoEllipsis = true;
		l.BackColor = Color.Transparent;
		parent.Controls.Add(l);
	}

	void ButtonAt(Button b, string text,
		int left, int top, int width, int h)
	{
		b.SetBounds(S(left), S(top), S(width), S(h));
		b.Text = text;
		b.Font = new Font(strong, 10f);
		b.UseCompatibleTextRendering = true;
		b.FlatStyle = FlatStyle.Flat;
		b.FlatAppearance.BorderSize = 0;
		b.Cursor = Cursors.Hand;
		Controls.Add(b);
	}

	/// <summary>
	/// Placeholder rows shown before a catalog exists. Rows sit 80 units apart and are 73 tall, so
	/// three of them fill the 240-unit list.
	/// </summary>
	void Intro()
	{
		string[] names = { "Вентиляция", "Отопление", "Холодоснабжение" };
		string[] labels = {
			"Планы, аксонометрии и ведомости",
			"Стояки, обвязки и тёплый пол",
			"Трубопроводы, дренаж и опоры"
		};
		for (int i = 0; i < 3; i++)
		{
			Panel row = new Panel();
			row.BackColor = card;
			row.SetBounds(0, S(80 * i), S(488), S(73));
			list.Controls.Add(row);
			Label number = new Label();
			LabelAt(row, number, "0" + (i + 1), 14, 20, 45, 34, 14f, true);
			number.ForeColor = accent;
			LabelAt(row, new Label(), names[i], 65, 9, 410, 26, 11f, true);
			Label description = new Label();
			LabelAt(row, description, labels[i], 65, 38, 410, 26, 10f);
			description.ForeColor = muted;
		}
	}

	/// <summary>
	/// The rows copy colours when they are created. So after the palette changes, they are rebuilt:
	/// skill cards if a catalog is loaded, otherwise the intro rows.
	/// </summary>
	void PaintTheme()
	{
		BackColor = light ? Color.FromArgb(246, 244, 252) : Color.FromArgb(18, 17, 27);
		ink = light ? Color.FromArgb(34, 26, 54) : Color.FromArgb(246, 244, 255);
		card = light ? Color.White : Color.FromArgb(29, 27, 43);
		accent = light ? Color.FromArgb(99, 64, 180) : Color.FromArgb(189, 167, 255);
		muted = light ? Color.FromArgb(87, 82, 111) : Color.FromArgb(191, 188, 208);
		good = light ? Color.FromArgb(0, 116, 82) : Color.FromArgb(107, 230, 182);
		logo.Image = light ? lightLogo : darkLogo;
		ForeColor = ink;
		tag.ForeColor = accent;
		detail.ForeColor = foot.ForeColor = muted;
		activation.BackColor = close.BackColor = theme.BackColor = card;
		activation.ForeColor = ink;
		theme.ForeColor = accent;
		theme.Text = light ? "Тёмная тема" : "Светлая тема";
		next.BackColor = accent;
		next.ForeColor = BackColor;
		if (catalog != null) RenderCards();
		else
		{
			// Disposing a control removes it from its parent, which shrinks Count until the loop
			// ends.
			while (list.Controls.Count > 0)
				list.Controls[0].Dispose();
			Intro();
		}
	}

	void RenderCards()
	{
		list.SuspendLayout();
		while (list.Controls.Count > 0)
			list.Controls[0].Dispose();
		int top = 0;
		foreach (Entitlement item in catalog.skills)
		{
			Panel row = new Panel();
			row.BackColor = card;
			row.SetBounds(0, S(80 * top++), S(488), S(73));
			list.Controls.Add(row);
			// Status checks run in this order: an install problem first, then allowed, then state
			// 2, then state 3, else no subscription. A skill that has a problem reads as an
			// install error even if it is allowed.
			string condition = item.problem != null ? "Ошибка установки"
				: item.allowed ? "Подключён"
				: item.state == 2 ? "На паузе"
				: item.state == 3 ? "Истёк" : "Нет подписки";
			LabelAt(row, new Label(), item.name + "   " + item.revision,
				13, 9, 270, 26, 11f, true);
			Label state = new Label();
			LabelAt(row, state, condition, 275, 9, 198, 26, 10f, true);
			state.ForeColor = item.ready ? good
				: item.problem != null ? Color.IndianRed : muted;
			state.TextAlign = ContentAlignment.TopRight;
			Label cmd = new Label();
			// The copyable command is shown only for ready skills. For the rest the label is empty
			// and takes no click.
			LabelAt(row, cmd, item.ready ? "$" + item.id : "",
				13, 39, 192, 25, 9f);
			cmd.ForeColor = accent;
			if (item.ready)
			{
				cmd.Cursor = Cursors.Hand;
				cmd.Click += delegate
				{
					try
					{
						Clipboard.SetText(cmd.Text);
						foot.Text = "Скопировано   " + cmd.Text;
					}
					catch { foot.Text = cmd.Text; }
				};
			}
			Label expiry = new Label();
			// expires is read as Unix seconds and shown in local time. Zero or less leaves the
			// label empty.
			LabelAt(row, expiry, item.expires > 0
				? "До " + DateTimeOffset.FromUnixTimeSeconds(item.expires)
					.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "",
				308, 40, 165, 25, 9f);
			expiry.TextAlign = ContentAlignment.TopRight;
			expiry.ForeColor = muted;
			if (item.ready)
			{
				Button test = new Button { Text = "Проверить",
					FlatStyle = FlatStyle.Flat, ForeColor = accent,
					Cursor = Cursors.Hand };
				test.UseCompatibleTextRendering = true;
				test.FlatAppearance.BorderSize = 0;
				test.SetBounds(S(205), S(32), S(100), S(34));
				test.AccessibleName = "Проверить расчёт · " + item.name;
				row.Controls.Add(test);
				test.BringToFront();
				test.Click += async delegate
				{
					// busy is shared with RefreshState, so a check and a refresh never run
					// together, and a second click is ignored while the first check runs.
					if (busy) return;
					busy = true;
					next.Enabled = theme.Enabled = false;
					foot.Text = "Проверяем расчёт…";
					string arguments = item.key == "vent"
						? "vent rect 500 300 10"
						: item.key + " pipe 400 300 235 230";
					try
					{
						string output = await Task.Run(() => Run(arguments));
						Dictionary<string, object> result = new JavaScriptSerializer()
							.Deserialize<Dictionary<string, object>>(output);
						if (result.ContainsKey("error"))
							throw new IOException((string)result["error"]);
						// The check passes only when the reply's quantity equals 16 for "vent" and
						// 35 for any other key. Anything else, or an "error" key, ends in the
						// footer as a message.
						if (Convert.ToDouble(result["quantity"]) !=
							(item.key == "vent" ? 16 : 35))
							throw new IOException("Сверьте результат расчёта.");
						foot.Text = item.name + "   ·   " + result["formula"]
							+ " = " + result["quantity"] + " " + result["unit"];
					}
					catch (Exception error) { foot.Text = error.Message; }
					finally
					{
						busy = false;
						next.Enabled = theme.Enabled = true;
					}
				};
			}
		}
		list.ResumeLayout();
	}

	async Task RefreshState()
	{
		// Validation happens before busy is set, so an invalid code returns without disabling any
		// control.
		if (busy) return;
		JavaScriptSerializer json = new JavaScriptSerializer();
		// A code is read only while the activation box is visible. It is uppercased, then dashes
		// and spaces are removed, and it must leave exactly 24 hex digits.
		string input = activation.Visible
			? activation.Text.Trim().ToUpperInvariant() : null;
		if (input != null && !Regex.IsMatch(input.Replace("-", "")
			.Replace(" ", ""), "^[A-F0-9]{24}$"))
		{
			detail.Text = "Нужен код из 24 символов. Его выдаёт владелец TIP.";
			return;
		}
		busy = true;
		next.Enabled = false;
		activation.Enabled = false;
		try
		{
			next.Text = "Проверяем…";
			if (!installed)
			{
				Install();
				installed = true;
			}
			// Only the client refresh and the child-process calls run off the UI thread. Install
			// runs on it.
			bool refreshed = await Task.Run(() =>
				Updater.RefreshClient(exe, Updater.Hash(Embedded())));
			string output = await Task.Run(() => Run("sync"));
			Dictionary<string, object> result = json.
				Deserialize<Dictionary<string, object>>(output);
			// An "activation" key in the sync reply means the PC is not yet activated. A typed
			// code is then sent on standard input to "activate", and sync runs again so the list
			// reflects the new state.
			if (input != null && result.ContainsKey("activation"))
			{
				string written = await Task.Run(() =>
					Run("activate", input));
				Dictionary<string, object> activated = json.
					Deserialize<Dictionary<string, object>>(written);
				if (activated.ContainsKey("error"))
					throw new IOException((string)activated["error"]);
				activation.Clear();
				activation.Visible = false;
				output = await Task.Run(() => Run("sync"));
				result = json.Deserialize<Dictionary<string, object>>(
					output);
			}
			// Still needing activation, with or without a code, switches the window to the code
			// box and leaves list hidden.
			if (result.ContainsKey("activation"))
			{
				title.Text = "Активация";
				detail.Text = "Введите одноразовый код от владельца TIP.";
				list.Visible = false;
				activation.Visible = true;
				activation.Focus();
				next.Text = "Активировать";
				return;
			}
			if (!result.ContainsKey("skills"))
				throw new IOException(result.ContainsKey("error")
					? (string)result["error"]
					: "Не удалось загрузить список.");
			activation.Visible = false;
			// The catalog is read from the same sync reply that was checked for a "skills" key.
			catalog = json.Deserialize<Catalog>(output);
			title.Text = "Мои скиллы";
			detail.Text = "Код ПК   " + catalog.device +
				"     ·     Обновлено в " + DateTime.Now.ToString("HH:mm");
			RenderCards();
			list.Visible = true;
			Entitlement broken = Array.Find(catalog.skills,
				x => x.problem != null);
			// The footer shows the first skill problem if there is one. Otherwise it shows copy
			// instructions when any skill is ready, or a prompt to refresh later.
			foot.Text = broken != null
				? broken.problem
				: (Array.Exists(catalog.skills, x => x.ready)
					? (refreshed ? "Клиент обновлён. " : "")
						+ "Нажмите на команду, чтобы скопировать её в новый чат Codex. " +
						  "Если скилл не появился, перезапустите Codex."
					: "После подключения скилла владельцем нажмите «Обновить».");
			next.Text = broken != null ? "Повторить" : "Обновить";
		}
		catch (Exception error)
		{
			list.Visible = false;
			title.Text = "Проверка не завершена";
			detail.Text = error.Message;
			foot.Text = "Проверьте код и интернет. Для повторного запуска " +
				"используйте ярлык «TIP — Скиллы».";
			next.Text = "Повторить";
		}
		finally
		{
			// Runs on success, error and the early activation return alike, so the window is never
			// left disabled.
			busy = false;
			next.Enabled = true;
			activation.Enabled = true;
		}
	}

	/// <summary>
	/// Reads the client bytes embedded as the "client" resource. Both the install and the refresh
	/// compare against them.
	/// </summary>
	static byte[] Embedded()
	{
		using (Stream s = Assembly.GetExecutingAssembly().
			GetManifestResourceStream("client"))
		using (MemoryStream m = new MemoryStream())
		{
			s.CopyTo(m);
			return m.ToArray();
		}
	}

	static void Install()
	{
		InstallTo(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
	}

	/// <summary>
	/// The shown checks run before anything is written. An existing app must be missing, identical
	/// to this executable, or match one of the listed hashes, and an existing shortcut must already
	/// point at app.
	/// </summary>
	static void InstallTo(string desktop)
	{
		Synchronizer.CheckPath(Path.GetDirectoryName(home));
		Synchronizer.CheckPath(home);
		Synchronizer.CheckPath(app);
		Synchronizer.CheckPath(exe);
		byte[] setup = File.ReadAllBytes(self);
		string existing = File.Exists(app) ? Updater.Hash(File.ReadAllBytes(app)) : "";
		if (existing != "" && existing != Updater.Hash(setup) &&
			existing != "1314fd9a9badaf547ffbf24dc04fdcb8ba6e502e00821bb41980a5e0ac8d758c" &&
			existing != "a975bece65dadb406902b865c9048c48a53cee6062054a4bff379624c94cbfec" &&
			existing != "b0d34ec2d3345a1c9340c4d269f6619c0cb579b6384d09e4f971ae20dc047406" &&
			existing != "a5843fcddb165bf34397b175180f777a241a8b4a2ec5d260a73a88d2659a4031")
			throw new IOException("Существующая программа отличается. Откройте установленное приложение.");
		string oldLink = Path.Combine(desktop, "Skill Manager — Скиллы.lnk");
		string link = Path.Combine(desktop, "TIP — Скиллы.lnk");
		Synchronizer.CheckPath(link);
		// For an existing .lnk, CreateShortcut loads its current target, which the next check
		// compares.
		dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
		dynamic shortcut = shell.CreateShortcut(link);
		if (File.Exists(link))
		{
			if (!string.Equals((string)shortcut.TargetPath, app,
				StringComparison.OrdinalIgnoreCase))
				throw new IOException("Ярлык TIP занят.");
		}
		Directory.CreateDirectory(home);
		string client = File.Exists(exe) ? Updater.Hash(File.ReadAllBytes(exe)) : "";
		// The client is written only when it is missing or matches one of the two listed hashes.
		// Any other existing client is left as it is.
		if (client == "" ||
			client == "b8ca45cbc219adda85b392e0612f964a0139cb3d1a8c525750802a09d3a39e96" ||
			client == "090e8532849b431af8ba70a80f5118e990c8c4e720320fd72870086442f39e10")
			Synchronizer.Replace(exe, Embedded());
		// The app is rewritten unless it is already byte-identical to this executable, which is
		// the case when it is running as the installed copy.
		if (existing != Updater.Hash(setup))
			Synchronizer.Replace(app, setup);
		shortcut.TargetPath = app;
		shortcut.WorkingDirectory = home;
		shortcut.Description = "TIP";
		shortcut.IconLocation = app + ",0";
		shortcut.Save();
		// The old shortcut is deleted only when it is not a reparse point, points at the legacy
		// path, has the legacy description and has no arguments.
		if (File.Exists(oldLink) &&
			(File.GetAttributes(oldLink) & FileAttributes.ReparsePoint) == 0)
		{
			dynamic old = shell.CreateShortcut(oldLink);
			if (string.Equals((string)old.TargetPath, legacy,
				StringComparison.OrdinalIgnoreCase) &&
				(string)old.Description == "Skill Manager" &&
				string.IsNullOrEmpty((string)old.Arguments))
				File.Delete(oldLink);
		}
	}

	/// <summary>
	/// Closing standard input after the optional line lets the client see end of input. Reading all
	/// output before WaitForExit keeps a full pipe from blocking both processes. An empty reply is
	/// treated as a failure.
	/// </summary>
	static string Run(string operation, string input = null)
	{
		using (Process p = new Process())
		{
			p.StartInfo = new ProcessStartInfo(exe, operation)
			{
				UseShellExecute = false, CreateNoWindow = true,
				RedirectStandardInput = true, RedirectStandardOutput = true,
				StandardOutputEncoding = System.Text.Encoding.UTF8
			};
			p.Start();
			if (input != null) p.StandardInput.WriteLine(input);
			p.StandardInput.Close();
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			if (String.IsNullOrEmpty(output))
				throw new IOException("Клиент не ответил.");
			return output;
		}
	}

	[STAThread]
	static int Main(string[] args)
	{
		// Only exactly one argument equal to "--install" takes the windowless path. It exits with
		// 1 and writes the message to standard error if installing fails.
		if (args.Length == 1 && args[0] == "--install")
		{
			try { Install(); return 0; }
			catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
		}
		else
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new Setup());
			return 0;
		}
	}
}
