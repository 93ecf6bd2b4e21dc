using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Add channels that represent the input
    /// and an ordered list of transforms which will
    /// be performed on it.
    /// </summary>
    public class TransformSet
    {
		public List<Channel> mChannelGroup;
        public List<Transforms.Transform> mTransformPath;
        public TransformSet(List<Channel> c, List<Transforms.Transform> t)
        {
            mChannelGroup = c;
            mTransformPath = t;
        }

        public TransformSet(List<Channel> c, Transforms.Transform t)
        {
            mChannelGroup = c;
            //create the transform path
            mTransformPath = new List<Transforms.Transform> { t };

        }

        public TransformSet(Channel c, List<Transforms.Transform> t)
        {
            mChannelGroup = new List<Channel> { c };
            mTransformPath = t;
        }

        public TransformSet(Channel c, Transforms.Transform t)
        {
            mChannelGroup = new List<Channel> { c };
            //create the transform path
            mTransformPath = new List<Transforms.Transform> { t };

        }

        /// <summary>
        /// Throws if the path is empty; these channels exist only after the path has been
        /// configured.
        /// </summary>
        public List<Channel> GetFinalOutputChannels()
        {
            return mTransformPath.Last().OutputChannels;
        }
    }
}
