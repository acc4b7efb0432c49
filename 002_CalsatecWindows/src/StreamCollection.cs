/*
 * Keeps named text streams in memory, sorted by id, and moves them to and from files or other
 * streams. Add copies each incoming stream's text into a private MemoryStream, and Get hands out
 * that stored instance, so every caller of Get shares its position. SaveToStream and
 * LoadFromStream use a count followed by id and text pairs, and LoadFromFile and SaveToFile wrap
 * them around a FileStream. SerializeToStream and DeserializeFromStream instead write the whole
 * sorted list with BinaryFormatter, so data must be read back by the method matching the one that
 * wrote it.
 */
namespace  Calsatec.Windows
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Collections.Generic;

    /// <summary>
    /// Stream集合
    /// </summary>
    public class StreamCollection : System.ComponentModel.Component
    {

        #region 构造函数

        public StreamCollection()
        {
            InitializeComponent();
        }

        public StreamCollection(System.ComponentModel.IContainer container)
        {
            container.Add(this);
            InitializeComponent();
        }

        #endregion

        #region Method

        /// <summary>
        /// 从文件中加载
        /// </summary>
        /// <param name="fileName"></param>
        public void LoadFromFile(string fileName)
        {
            // A missing file is ignored, leaving the collection unchanged.
            if (System.IO.File.Exists(fileName))
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open))
                {
                    this.LoadFromStream(fs);
                }
            }
        }

        /// <summary>
        /// 保存到文件
        /// </summary>
        /// <param name="fileName"></param>
        public void SaveToFile(string fileName)
        {
            // FileMode.Create truncates an existing file, so it ends up holding only the current
            // entries.
            using (System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Create))
            {
                this.SaveToStream(fs);
            }
        }

        /// <summary>
        /// 从流中加载
        /// </summary>
        /// <param name="stream"></param>
        public void DeserializeFromStream(Stream stream)
        {
            if (stream == null)
            {
                return;
            }
            // The list is emptied before reading, so if Deserialize throws, the collection is left
            // empty.
            this.streamList.Clear();
            BinaryFormatter bin = new BinaryFormatter();
            // With this binder, Deserialize throws SerializationException for any type in the data
            // that StreamListBinder does not allow.
            bin.Binder = new StreamListBinder();
            // The deserialized list replaces the field directly and does not pass through Add.
            this.streamList = (SortedList<string, Stream>)bin.Deserialize(stream);
        }

        /// <summary>
        /// 保存到流
        /// </summary>
        /// <param name="stream"></param>
        public void SerializeToStream(Stream stream)
        {
            if (stream == null)
            {
                return;
            }
            BinaryFormatter bin = new BinaryFormatter();
            bin.Serialize(stream, this.streamList);
        }

        #endregion

        #region Private Method
        /// <summary>
        /// 保存到流
        /// </summary>
        /// <param name="stream"></param>
        public void SaveToStream(Stream stream)
        {
            if (stream == null)
            {
                return;
            }

            // Disposing this writer would also close the caller's stream, so it is only flushed at
            // the end.
            BinaryWriter bw = new BinaryWriter(stream);
            int count = this.streamList.Count;
            // For one entry "a" holding "hi", the output is the 4-byte count 1, then "a" as a
            // length byte 1 and 'a', then "hi" as a length byte 2 and 'h','i': 9 bytes.
            bw.Write(count);
            for (int i = 0; i < count; i++)
            {
                bw.Write(this.streamList.Keys[i]);
                Stream s = this.streamList.Values[i];
                // The position is reset so the whole text is written, whatever callers of Get have
                // already read, and again after it so Get hands the stream out ready to read.
                s.Position = 0;
                StreamReader sr = new StreamReader(s);
                string t = sr.ReadToEnd();
                s.Position = 0;
                bw.Write(t);
            }
            bw.Flush();
        }

        /// <summary>
        /// 从流中加载
        /// </summary>
        /// <param name="stream"></param>
        public void LoadFromStream(Stream stream)
        {
            if (stream == null)
            {
                return;
            }
            // Reading always starts at the beginning, so the stream must be seekable and must hold
            // only this data from position 0.
            stream.Position = 0;
            BinaryReader br = new BinaryReader(stream);
            // Exactly this many id and text pairs are read, and data shorter than that makes
            // ReadString throw EndOfStreamException.
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string id = br.ReadString();
                string t = br.ReadString();
                MemoryStream ms = new MemoryStream();
                StreamWriter sw = new StreamWriter(ms);
                sw.Write(t);
                sw.Flush();
                // The list is not cleared first, so loaded entries join existing ones, and an id
                // already present keeps its old content.
                this.Add(id, ms);
            }
        }

        /// <summary>
        /// 增加一个流对象
        /// </summary>
        /// <param name="id">流Id</param>
        /// <param name="stream">流</param>
        public void Add(string id, Stream stream)
        {
            // Null or unreadable streams are skipped silently.
            if (stream == null)
            {
                return;
            }
            if (!stream.CanRead)
            {
                return;
            }
            // The stream must be seekable, and it is copied from its start whatever the caller had
            // already read.
            stream.Position = 0;
            // A duplicate id is ignored and the first content stays, so replacing content needs
            // Remove first.
            if (!this.streamList.ContainsKey(id))
            {
                MemoryStream msTemp = new MemoryStream();
                StreamReader reader = new StreamReader(stream);
                StreamWriter writer = new StreamWriter(msTemp);
                // The content passes through text: StreamReader decodes it and StreamWriter
                // re-encodes it as UTF-8 into a separate copy, so later changes to the caller's
                // stream do not reach the collection.
                writer.Write(reader.ReadToEnd());
                writer.Flush();
                // Rewound so a stream returned by Get can be read from its start at once.
                msTemp.Position = 0;
                this.streamList.Add(id, msTemp);
            }
        }

        /// <summary>
        /// 移除一个
        /// </summary>
        /// <param name="id"></param>
        public void Remove(string id)
        {
            if (this.streamList.ContainsKey(id))
            {
                this.streamList.Remove(id);
            }
        }

        /// <summary>
        /// 获得一个流
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Stream Get(string id)
        {
            Stream ms = null;
            // The stored instance itself is returned, not a copy.
            if (this.streamList.TryGetValue(id, out ms))
            {
                return ms;
            }
            return null;
        }

        public void Clear()
        {
            this.streamList.Clear();
        }

        #endregion

        #region Disposable

        /// <summary>
        /// The finally block makes base.Dispose run even if disposing the components container
        /// throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #endregion

        #region Component

        private System.ComponentModel.IContainer components;
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion

        #region Field

        /// <summary>
        /// Sorted with the default string comparer, so both save formats write entries in that
        /// order.
        /// </summary>
        private SortedList<string, Stream> streamList = new SortedList<string, Stream>();

        #endregion

        #region Binder

        /// <summary>
        /// 只允许反序列化流集合所需的类型
        /// </summary>
        private sealed class StreamListBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError false, a name that cannot be resolved gives null and is
                // rejected like any other type outside the list.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException("Type not allowed: " + typeName);
                }
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // Besides the list and its element types, the list's comparer and its key and
                // value view types may appear in the serialized data; their runtime types are
                // taken from live instances rather than named.
                return type == typeof(SortedList<string, Stream>)
                    || type == typeof(MemoryStream)
                    || type == typeof(Stream)
                    || type == typeof(string)
                    || type == typeof(string[])
                    || type == typeof(Stream[])
                    || type == typeof(byte[])
                    || type == Comparer<string>.Default.GetType()
                    || type == new SortedList<string, Stream>().Keys.GetType()
                    || type == new SortedList<string, Stream>().Values.GetType();
            }
        }

        #endregion
    }
}
