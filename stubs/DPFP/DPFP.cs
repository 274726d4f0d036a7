// Stand-in for the fingerprint reader's SDK (namespaces DPFP.*), which no registry serves. Only the
// members that UAREUManager calls. A print is its data: a template, a sample and a feature set hold
// the bytes that the reader gave, and two of them match when those bytes are equal. The reader is a
// folder named by the environment variable DPFP_READER: each file put there is one touch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DPFP.Error;

namespace DPFP
{
    public class Template
    {
        private readonly byte[] data;

        public Template(Stream stream)
        {
            MemoryStream ms = new MemoryStream();
            stream.CopyTo(ms);
            if (ms.Length == 0)
                throw new SDKException("The data is no fingerprint template.");
            data = ms.ToArray();
        }

        internal Template(byte[] data) { this.data = data; }

        public byte[] Bytes { get { return (byte[])data.Clone(); } }

        internal bool Matches(byte[] print) { return data.SequenceEqual(print); }
    }

    public class Sample
    {
        internal readonly byte[] Data;
        internal Sample(byte[] data) { Data = data; }
    }

    public class FeatureSet
    {
        internal readonly byte[] Data;
        internal FeatureSet(byte[] data) { Data = data; }
    }
}

namespace DPFP.Error
{
    public class SDKException : Exception
    {
        public SDKException(string message) : base(message) { }
    }
}

namespace DPFP.ID
{
    /// <summary>Numbered as the finger position codes of the ANSI/ISO fingerprint formats.</summary>
    public enum FingerPosition
    {
        RightThumb = 1, RightIndex, RightMiddle, RightRing, RightLittle,
        LeftThumb, LeftIndex, LeftMiddle, LeftRing, LeftLittle
    }

    public class UserID
    {
        private readonly string id;
        public UserID(string id) { this.id = id; }
        public override string ToString() { return id; }
        public override bool Equals(object other) { return other is UserID && ((UserID)other).id == id; }
        public override int GetHashCode() { return id == null ? 0 : id.GetHashCode(); }
    }

    public class User
    {
        private readonly SortedDictionary<FingerPosition, Template> templates = new SortedDictionary<FingerPosition, Template>();

        public User(string id) { ID = new UserID(id); }

        public UserID ID { get; private set; }

        public List<FingerPosition> FingerPositions { get { return new List<FingerPosition>(templates.Keys); } }

        public void AddTemplate(Template template, FingerPosition position) { templates[Check(position)] = template; }

        public bool TemplateExists(FingerPosition position) { return templates.ContainsKey(Check(position)); }

        public Template Template(FingerPosition position)
        {
            Template template;
            templates.TryGetValue(Check(position), out template);
            return template;
        }

        private static FingerPosition Check(FingerPosition position)
        {
            if (position < FingerPosition.RightThumb || position > FingerPosition.LeftLittle)
                throw new SDKException("No finger has position " + (int)position + ".");
            return position;
        }
    }

    public class UserCollection : List<User>
    {
        private readonly uint capacity;

        public UserCollection(uint capacity) { this.capacity = capacity; }

        public User this[UserID id] { get { return Find(delegate(User u) { return u.ID.Equals(id); }); } }

        public bool UserExists(UserID id) { return this[id] != null; }

        public void AddUser(ref User user)
        {
            if (Count >= capacity)
                throw new SDKException("The user collection is full: it holds " + capacity + " users.");
            Add(user);
        }

        public void RemoveUser(UserID id) { Remove(this[id]); }

        public void ClearUsers() { Clear(); }
    }

    public class CandidateIDList : List<UserID> { }

    public class Identification
    {
        private readonly UserCollection users;

        public Identification(ref UserCollection users) { this.users = users; }

        /// <summary>Every stored user with a template that matches.</summary>
        public CandidateIDList Identify(Template template)
        {
            CandidateIDList found = new CandidateIDList();
            byte[] print = template.Bytes;
            foreach (User user in users)
                if (user.FingerPositions.Exists(delegate(FingerPosition p) { return user.Template(p).Matches(print); }))
                    found.Add(user.ID);
            return found;
        }
    }
}

namespace DPFP.Processing
{
    public class FeatureExtraction
    {
        public FeatureSet CreateFeatureSet(Sample sample) { return new FeatureSet(sample.Data); }
    }

    /// <summary>Makes a template from feature sets; in the stand-in one reading is enough.</summary>
    public class Enrollment
    {
        public Template Template { get; private set; }

        public void AddFeatures(FeatureSet features) { Template = new Template(features.Data); }
    }
}

namespace DPFP.Verification
{
    public class Verification
    {
        /// <summary>Whether the reading matches the template: the rule of Identification.</summary>
        public bool Verify(FeatureSet features, Template template) { return template.Matches(features.Data); }
    }
}

namespace DPFP.Capture
{
    public interface EventHandler
    {
        void OnComplete(object Capture, string ReaderSerialNumber, Sample Sample);
    }

    /// <summary>
    /// The reader, a device: while it captures, it takes the files of the folder DPFP_READER in name
    /// order from its own thread, deletes each and hands its bytes on as a sample.
    /// </summary>
    public class Capture
    {
        private readonly object sync = new object();
        private Thread reader;

        public EventHandler EventHandler { get; set; }

        public void StartCapture()
        {
            string folder = Environment.GetEnvironmentVariable("DPFP_READER");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                throw new SDKException("No fingerprint reader: DPFP_READER names no folder.");
            lock (sync)
            {
                if (reader != null) return;
                reader = new Thread(delegate() { Read(folder); });
                reader.IsBackground = true;
                reader.Start();
            }
        }

        public void StopCapture()
        {
            lock (sync) { reader = null; }
        }

        private void Read(string folder)
        {
            while (true)
            {
                lock (sync)
                {
                    if (reader != Thread.CurrentThread) return;
                    string touch = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                    if (touch != null)
                    {
                        byte[] data = File.ReadAllBytes(touch);
                        File.Delete(touch);
                        EventHandler.OnComplete(this, folder, new Sample(data));
                    }
                }
                Thread.Sleep(50);
            }
        }
    }
}
