/*
 * Holds a recording of commander frames for replay. Frame 0 is kept apart as the initialization
 * frame, and named tags point to frame ids. Serialize writes a version marker, the frame count,
 * the frames with the init frame first, then the tags. Deserialize reads that layout back, or for
 * a stream without the marker reads frames until none remain and gets no tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public class Replay
    {
        /// <summary>
        /// A stream whose first int equals this value is read in the versioned layout.
        /// </summary>
        public const int version_02 = -2;

        public CommanderComponent.Frame InitializationFrame
        {
            get;
            private set;
        }

        public IEnumerable<CommanderComponent.Frame> Frames
        {
            get { return frames; }
        }

        private readonly List<CommanderComponent.Frame> frames = new List<CommanderComponent.Frame>();
        private readonly List<Tuple<string, int>> tags = new List<Tuple<string, int>>();

        public Replay()
        {
        }

        public Replay(BitStream replaySteam)
        {
            Deserialize(replaySteam);
        }

        public static Replay FromFile(string path, Dictionary<Type, BitStream.Serializer> serializers)
        {
            var replay = FileExtensions.ReadAllBytes(path);
            // Returns null when ReadAllBytes yields no data.
            return replay != null ? new Replay(new BitStream(replay, serializers)) : null;
        }

        public void AddFrame(CommanderComponent.Frame frame)
        {
            // A frame with id 0 replaces any earlier init frame instead of being appended. Other
            // frames keep their call order, and duplicates are allowed.
            if (frame.FrameId == 0) //Init Frame
            {
                InitializationFrame = frame;
                return;
            }

            frames.Add(frame);
        }

        public void RemoveFrame(CommanderComponent.Frame frame)
        {
            if (frame.FrameId == 0) //Init Frame
            {
                InitializationFrame = null;
                return;
            }

            frames.Remove(frame);
        }

        public void AddTag(string tag, int frameId)
        {
            // Tags may repeat, so tagging "boss" at frames 10 and 20 makes GetTaggedFrames("boss")
            // yield 10 and 20.
            tags.Add(new Tuple<string, int>(tag, frameId));
        }

        public bool HasTag(string tag)
        {
            return tags.Any(x => x.Item1 == tag);
        }

        public IEnumerable<int> GetTaggedFrames(string tag)
        {
            return from x in tags where x.Item1 == tag select x.Item2;
        }

        /// <summary>
        ///     Writes the replay into a stream
        /// </summary>
        public BitStream Serialize(BitStream stream)
        {
            stream.Write(version_02);

            // Puts the init frame first and drops it if null; an init frame plus 3 frames writes a
            // count of 4.
            var frames = new[] {InitializationFrame}.Concat(Frames).Where(x => x != null).ToList();

            stream.Write(frames.Count);
            foreach (var frame in frames)
            {
                stream.Write(frame);
            }

            // Tags
            stream.Write(tags.Count);
            foreach (var tag in tags)
            {
                stream.Write(tag.Item1);
                stream.Write(tag.Item2);
            }

            return stream;
        }

        /// <summary>
        ///     Loads a replay from a stream
        /// </summary>
        private void Deserialize(BitStream stream)
        {
            //First we need to check if we have a version marker, otherwise deserializing the framecount will fail
            if (stream.CanRead<int>() && stream.Peek<int>() == version_02 )
            {
                // Consumes the marker that Peek only looked at.
                stream.Read<int>();

                // By design the init frame is at the start of the replay
                var frameCount = stream.Read<int>();

                for (int i = 0; i < frameCount; i++)
                {
                    // Frame 0 goes back into InitializationFrame through AddFrame.
                    AddFrame(stream.Read<CommanderComponent.Frame>());
                }

                //Tags
                var tagCount = stream.Read<int>();

                for (int i = 0; i < tagCount; i++)
                {
                    tags.Add(new Tuple<string, int>(stream.Read<string>(), stream.Read<int>()));
                }

                return;
            }

            // The unversioned layout is a bare run of frames, read until the stream can supply no
            // more.
            while (stream.CanRead<CommanderComponent.Frame>())
            {
                AddFrame(stream.Read<CommanderComponent.Frame>());
            }
        }
    }
}
