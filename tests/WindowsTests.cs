/*
 * Checks each predefined window against the frame image embedded in its assembly: client size, an
 * alpha of 230 and the centre pixel once shown. Also tests StreamCollection, which keeps streams
 * by id, saves to and loads from files and streams, and serializes through a binder that refuses
 * unexpected types.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Calsatec.Windows;
using Calsatec.Windows.UI;
using Xunit;

namespace Krento.Tests
{
    public sealed class WindowsTests
    {
        [Theory]
        [InlineData(typeof(PhotoFrameWindow), "frame00.png")]
        [InlineData(typeof(DefaultWindow), "frame01.png")]
        [InlineData(typeof(SunkenWindow), "frame02.png")]
        [InlineData(typeof(VistaWindow), "frame03.png")]
        [InlineData(typeof(GlassWindow), "frame04.png")]
        public void APredefinedWindowShowsItsFrame(Type windowType, string frame)
        {
            // The resource name is "Calsatec.Windows.Images." followed by the frame file, looked
            // up in the assembly that defines the window type.
            using (Stream resource = windowType.Assembly.GetManifestResourceStream("Calsatec.Windows.Images." + frame))
            using (Bitmap expected = new Bitmap(resource))
            using (PredefinedWindow window = (PredefinedWindow)Activator.CreateInstance(windowType))
            {
                window.Show();
                Assert.True(window.Visible);
                Assert.Equal(expected.Size, window.ClientSize);
                Assert.Equal(230, window.Alpha);
                using (Bitmap shown = new Bitmap(expected.Width, expected.Height))
                {
                    window.DrawToBitmap(shown, new Rectangle(Point.Empty, expected.Size));
                    // Only the centre pixel is compared, drawn over a rectangle of the frame's
                    // size at the origin.
                    Assert.Equal(expected.GetPixel(expected.Width / 2, expected.Height / 2), shown.GetPixel(expected.Width / 2, expected.Height / 2));
                }
            }
        }

        private static MemoryStream Text(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        private static string Read(StreamCollection streams, string id)
        {
            // Get hands out the stored stream itself, so reading starts from wherever it was left.
            Stream stream = streams.Get(id);
            stream.Position = 0;
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void StreamsAreKeptByNameAndSavedToAFile()
        {
            using (TempFolder temp = new TempFolder())
            {
                StreamCollection streams = new StreamCollection();
                streams.Add("b", Text("second"));
                streams.Add("a", Text("first"));
                // Adding an id that already exists keeps the first stream, as the "first" read
                // back from the saved file shows.
                streams.Add("a", Text("ignored"));
                streams.Add("c", Text("removed"));
                streams.Remove("c");
                Assert.Null(streams.Get("c"));
                streams.SaveToFile(temp.File("streams.dat"));
                // a save leaves the stored streams ready to read
                Assert.Equal("second", new StreamReader(streams.Get("b")).ReadToEnd());

                StreamCollection loaded = new StreamCollection();
                // Loading a file that does not exist neither throws nor adds entries.
                loaded.LoadFromFile(temp.File("missing.dat"));
                Assert.Null(loaded.Get("a"));
                loaded.Add("b", Text("already there"));
                loaded.Add("d", Text("own"));
                // Loading adds only ids not yet present: "a" arrives from the file, "b" keeps its
                // own content over the saved "second", and "d" stays.
                loaded.LoadFromFile(temp.File("streams.dat"));
                Assert.Equal("first", Read(loaded, "a"));
                Assert.Equal("already there", Read(loaded, "b"));
                Assert.Equal("own", Read(loaded, "d"));
                loaded.Clear();
                Assert.Null(loaded.Get("a"));
            }
        }

        [Fact]
        public void StreamsSerializeAndTheBinderRefusesOtherTypes()
        {
            StreamCollection streams = new StreamCollection();
            streams.Add("a", Text("first"));
            streams.Add("b", Text("second"));
            // The collection is saved to a separate stream first; serializing afterwards must
            // still carry both contents.
            streams.SaveToStream(new MemoryStream());
            MemoryStream data = new MemoryStream();
            streams.SerializeToStream(data);
            data.Position = 0;

            StreamCollection copy = new StreamCollection();
            copy.DeserializeFromStream(data);
            Assert.Equal("first", Read(copy, "a"));
            Assert.Equal("second", Read(copy, "b"));

            MemoryStream other = new MemoryStream();
            // A Uri serialized with BinaryFormatter is a payload of another type, which
            // DeserializeFromStream must reject with a SerializationException.
            new BinaryFormatter().Serialize(other, new Uri("http://localhost/"));
            other.Position = 0;
            Assert.Throws<SerializationException>(() => copy.DeserializeFromStream(other));
        }
    }
}
