/*
 * Shared by the test classes that drive a shown MainForm: a private temporary folder with the
 * form's data under XDG_DATA_HOME (Mono's LocalApplicationData), a UI timer that answers modal
 * dialogs, and the file and reflection helpers those tests use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace Veltator.Localfy.Tests
{
    /// <summary>
    /// Gives tests a shown MainForm inside a private temporary folder, with XDG_DATA_HOME pointed
    /// into it and a 50 ms UI timer that hands each modal dialog to answers the test queued with
    /// Answer. Open writes the optional seed catalog under DataRoot before it constructs the form,
    /// then shows it. Tests pump the UI with Pump and end by checking AllDialogsAnswered, which
    /// fails on any dialog that timed out or any answer left unused. Dispose closes every opened
    /// form, restores the earlier XDG_DATA_HOME and deletes the folder. The reflection helpers
    /// reach MainForm's non-public fields and methods.
    /// </summary>
    public abstract class MainFormHarness : IDisposable
    {
        protected readonly string temp;
        /// <summary>
        /// Read once at construction so Dispose can put it back; a null value there removes the
        /// variable again.
        /// </summary>
        private readonly string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly List<Form> forms = new List<Form>();
        private readonly Queue<Func<Form, bool>> answers = new Queue<Func<Form, bool>>();
        private readonly List<string> unexpectedDialogs = new List<string>();
        /// <summary>
        /// When each still-unanswered dialog was first seen; the three-second timeout counts from
        /// this time.
        /// </summary>
        private readonly Dictionary<Form, DateTime> waiting = new Dictionary<Form, DateTime>();
        private readonly System.Windows.Forms.Timer dialogTimer = new System.Windows.Forms.Timer { Interval = 50 };

        protected MainFormHarness(string tempPrefix)
        {
            // The "N" Guid gives 32 hex digits with no dashes, so instances running side by side
            // never share a folder.
            temp = Path.Combine(Path.GetTempPath(), tempPrefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            UseDataHome("home");
            // A Windows Forms timer ticks only while a message loop runs, such as Pump, DoEvents
            // or the loop of a dialog shown with ShowDialog, which is what lets it answer a dialog
            // that is blocking the test.
            dialogTimer.Tick += delegate { AnswerOpenDialogs(); };
            dialogTimer.Start();
        }

        public void Dispose()
        {
            dialogTimer.Stop();
            // Errors are swallowed so that one failing form does not keep the others or the folder
            // from being cleaned up.
            foreach (Form form in forms) { try { form.Close(); form.Dispose(); } catch { } }
            dialogTimer.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            try { Directory.Delete(temp, true); } catch { }
        }

        /// <summary>
        /// Read on every use, so after UseDataHome it points into the new home.
        /// </summary>
        protected string DataRoot => Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Tallelin", "Localfy");

        protected void UseDataHome(string name) => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, name));

        private protected MainForm Open(Catalog seed)
        {
            if (seed != null) WriteCatalog(Path.Combine(DataRoot, "catalog.xml"), seed);
            var form = new MainForm();
            forms.Add(form);
            form.Show();
            // Handles the messages queued by Show before the test continues.
            Application.DoEvents();
            return form;
        }

        /// <summary>Queues a one-shot answer for the next modal dialog it recognises.</summary>
        protected void Answer(Func<Form, bool> answer) => answers.Enqueue(answer);

        /// <summary>
        /// Hands each modal dialog to the first queued answer; a dialog nobody answers within three
        /// seconds is recorded and cancelled so a wrong branch fails instead of hanging. The
        /// import progress dialog closes itself.
        /// </summary>
        private void AnswerOpenDialogs()
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!open.Visible || !open.Modal || open is ImportProgressForm) continue;
                // Only the head of the queue is tried, so answers are used strictly in order; if
                // the head returns false for this dialog, it stays queued and the dialog keeps
                // waiting.
                if (answers.Count > 0 && answers.Peek()(open)) { answers.Dequeue(); waiting.Remove(open); continue; }
                // The first sighting starts the clock; a later tick cancels the dialog once it has
                // waited more than three seconds.
                if (!waiting.ContainsKey(open)) waiting[open] = DateTime.UtcNow;
                else if (DateTime.UtcNow - waiting[open] > TimeSpan.FromSeconds(3)) { unexpectedDialogs.Add(open.Text); waiting.Remove(open); open.DialogResult = DialogResult.Cancel; }
            }
        }

        protected void AllDialogsAnswered()
        {
            Assert.Empty(unexpectedDialogs);
            Assert.Empty(answers);
        }

        protected static string WriteFile(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        protected static void WriteCatalog(string path, Catalog catalog)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path)) new XmlSerializer(typeof(Catalog)).Serialize(stream, catalog);
        }

        protected static Catalog ReadCatalog(string path)
        {
            using (var stream = File.OpenRead(path)) return (Catalog)new XmlSerializer(typeof(Catalog)).Deserialize(stream);
        }

        /// <summary>A silent 16-bit stereo WAV file of the given length, for real playback.</summary>
        protected string Tone(string name, double seconds)
        {
            string path = Path.Combine(temp, name);
            // One frame is 4 bytes (2 channels of 2 bytes). For 1.5 seconds that gives 66150
            // frames and 264600 bytes, and the cast drops any part frame.
            int bytes = (int)(seconds * 44100) * 4;
            using (var writer = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(44100, 16, 2))) writer.Write(new byte[bytes], 0, bytes);
            return path;
        }

        /// <summary>Runs the UI loop until the condition holds or the time is up.</summary>
        protected static void Pump(Func<bool> condition, double seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The condition is checked before each pass. On timeout it simply returns, so the
            // caller has to assert the condition itself.
            while (!condition() && clock.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        protected static string Sha(string path) => Sha256(File.ReadAllBytes(path));

        protected static string Sha256(byte[] bytes)
        {
            // BitConverter writes uppercase hex pairs separated by dashes; removing the dashes
            // leaves 64 uppercase hex digits.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        protected static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                // Walks depth first, yielding each control before its children.
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        /// <summary>
        /// Looks up only non-public instance fields; a name that is not found gives null, which
        /// then fails in Get or Set.
        /// </summary>
        private static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

        protected static T Get<T>(Form form, string field) => (T)Field(form.GetType(), field).GetValue(form);

        private protected static void Set(MainForm form, string field, object value) => Field(typeof(MainForm), field).SetValue(form, value);

        private protected static object Call(MainForm form, string method, params object[] args) => Call(typeof(MainForm), form, method, args);

        protected static object Call(Type type, object target, string method, params object[] args)
        {
            // Single throws when no method, or more than one, has this name and this number of
            // parameters.
            MethodInfo info = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Single(candidate => candidate.Name == method && candidate.GetParameters().Length == args.Length);
            // The inner exception is rethrown with its original stack trace, so a test sees the
            // real error; the final throw is never reached.
            try { return info.Invoke(target, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }
    }
}
