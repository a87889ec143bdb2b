/*
 * xUnit tests for MBOXFileReader that write small mbox texts into a fresh temp folder, used as the
 * reader's tempPath. They then check the .eml files under its mbox-output subfolder and the
 * returned items, folders and labels. They also cover check mode, x-html handling, progress
 * reporting and EraseDirectory. Dispose removes the folder after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DrateRo.Tests
{
    public class MBOXFileReaderTests : IDisposable
    {
        private const string Progress = "Please wait - reading MBOX Messages : ";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own Guid-named folder
        /// and tests cannot see each other's files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mbox-tests-" + Guid.NewGuid().ToString("N"));
        private readonly MBOXFileReader reader = new MBOXFileReader();

        /// <summary>
        /// Keeps every progress text in the order it arrived, so a test can compare the whole
        /// sequence.
        /// </summary>
        private class Recorder : IProgressCallback
        {
            public readonly List<string> texts = new List<string>();

            public void SetText(string text)
            {
                texts.Add(text);
            }
        }

        public MBOXFileReaderTests()
        {
            Directory.CreateDirectory(dir);
            reader.tempPath = dir;
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static string Message(int i, string header = "")
        {
            return "From sender" + i + "@example.com Mon Jan 1 00:00:00 2024\n" + header + "Subject: message " + i + "\n\nbody " + i + "\n\n";
        }

        private string Mbox(int count)
        {
            // Always writes to many.mbox, so a later call in the same test overwrites the earlier
            // file.
            return Write("many.mbox", string.Concat(Enumerable.Range(0, count).Select(i => Message(i))));
        }

        [Fact]
        public void CheckMbox_OnlyFileStartingWithFrom()
        {
            // Only a file whose content begins with a From line passes; a header before it, an
            // empty file or a missing file all give false, with no exception.
            Assert.True(reader.checkMbox(Write("a.mbox", Message(0))));
            Assert.False(reader.checkMbox(Write("a.txt", "Subject: x\n" + Message(0))));
            Assert.False(reader.checkMbox(Write("empty.mbox", "")));
            Assert.False(reader.checkMbox(Path.Combine(dir, "missing.mbox")));
        }

        [Fact]
        public void MboxReader_SplitsGmailMessagesWithFoldersAndLabels()
        {
            string path = Write("gmail.mbox", Message(0, "X-Gmail-Labels: Inbox,Important,Opened\n")
                + Message(1, "X-Gmail-Labels: Sent\n") + Message(2, "X-Gmail-Labels: Inbox\n") + Message(3) + "last line\n");
            List<mbox_mime_items> items = reader.MboxReader(path);
            string output = Path.Combine(dir, "mbox-output");
            // Output files are named by zero-based message index padded to eight digits.
            Assert.Equal(new[] { "00000000.eml", "00000001.eml", "00000002.eml", "00000003.eml" },
                Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(Path.Combine(output, "00000001.eml"), items[1].email_file_path);
            Assert.Equal(Message(1, "X-Gmail-Labels: Sent\n"), File.ReadAllText(items[1].email_file_path));
            // Trailing text with no From line after it stays in the last message's file.
            Assert.Equal(Message(3) + "last line\n", File.ReadAllText(items[3].email_file_path));
            // A labelled message takes its first label as its folder; message 3, with no label
            // header, still reports Inbox while its google_takeout is false.
            Assert.Equal(new[] { "Inbox", "Sent", "Inbox", "Inbox" }, items.Select(i => i.folder_name));
            Assert.Equal(new[] { "Inbox", "Important", "Opened" }, items[0].labels);
            Assert.Equal(new[] { true, true, true, false }, items.Select(i => i.google_takeout));
            // Distinct folder names in the order they were first seen.
            Assert.Equal(new[] { "Inbox", "Sent" }, reader.GoogleTakeOutFolderList);
        }

        [Fact]
        public void MboxReader_SecondRunWithoutLabelsReplacesFirst()
        {
            reader.MboxReader(Mbox(3));
            List<mbox_mime_items> items = reader.MboxReader(Write("one.mbox", Message(0)));
            // Only one file remains, so the three files from the first run were removed.
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "mbox-output")));
            Assert.Equal("Mail", Assert.Single(items).folder_name);
            Assert.False(items[0].google_takeout);
            Assert.Equal(new[] { "Mail" }, reader.GoogleTakeOutFolderList);
            // A file that does not start with a From line yields an empty list.
            Assert.Empty(reader.MboxReader(Write("note.txt", "just text\n")));
        }

        [Fact]
        public void MboxReader_CheckModeStopsAfterFirstMessages()
        {
            // With check set, a ten-message file stops after four items and four files.
            Assert.Equal(4, reader.MboxReader(Mbox(10), true).Count);
            Assert.Equal(4, Directory.GetFiles(Path.Combine(dir, "mbox-output")).Length);
        }

        [Fact]
        public void MboxReader_XHtmlSwitchesSeparatorAndContentType()
        {
            // After the x-html tag, only "From ???@???" lines split messages, so "From someone
            // said hi" stays in the body.
            string path = Write("html.mbox", "From ???@??? Mon\nSubject: a\n<x-html>hello</x-html>\nContent-Type: multipart/mixed; boundary=b\n"
                + "From ???@??? Tue\nSubject: b\nFrom someone said hi\nbody\nFrom ???@??? Wed\nSubject: c\n\n");
            List<mbox_mime_items> items = reader.MboxReader(path);
            Assert.Equal(3, items.Count);
            // The tags are removed but their inner text is kept, and multipart/mixed becomes
            // text/html with the boundary parameter left in place.
            Assert.Equal("From ???@??? Mon\nSubject: a\nhello\nContent-Type: text/html; boundary=b\n", File.ReadAllText(items[0].email_file_path));
            Assert.Equal("From ???@??? Tue\nSubject: b\nFrom someone said hi\nbody\n", File.ReadAllText(items[1].email_file_path));
        }

        [Fact]
        public void MboxReader_ReportsProgressToCallbackAndLabel()
        {
            string path = Mbox(3);
            Recorder recorder = new Recorder();
            reader.MboxReader(path, false, recorder);
            // One text per message, counting from 1.
            Assert.Equal(new[] { Progress + "1", Progress + "2", Progress + "3" }, recorder.texts);
            using (Label label = new Label())
            {
                reader.MboxReader(path, false, null, label);
                Assert.Equal(Progress + "3", label.Text);
                label.Text = "";
                // Reading Handle creates the window handle, so InvokeRequired is true on the
                // worker thread.
                IntPtr handle = label.Handle;
                bool invokeRequired = false;
                Thread worker = new Thread(() =>
                {
                    invokeRequired = label.InvokeRequired;
                    reader.MboxReader(path, false, null, label);
                });
                worker.Start();
                // Keeps processing this thread's message queue while the worker runs, so that
                // label updates posted to this thread can run.
                while (worker.IsAlive)
                {
                    Application.DoEvents();
                }
                Assert.True(invokeRequired);
                Assert.Equal(Progress + "3", label.Text);
            }
        }

        [Fact]
        public void EraseDirectory_RemovesFilesAndSubfoldersWhenRecursive()
        {
            string folder = Path.Combine(dir, "erase");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            Write(Path.Combine("erase", "a.txt"), "a");
            Write(Path.Combine("erase", "sub", "b.txt"), "b");
            // Non-recursive erase removes top-level files only and leaves subfolders.
            Assert.True(MBOXFileReader.EraseDirectory(folder, false));
            Assert.False(File.Exists(Path.Combine(folder, "a.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "sub", "b.txt")));
            Assert.True(MBOXFileReader.EraseDirectory(folder, true));
            Assert.False(Directory.Exists(folder));
            // Returns false once the folder no longer exists.
            Assert.False(MBOXFileReader.EraseDirectory(folder, true));
        }
    }
}
