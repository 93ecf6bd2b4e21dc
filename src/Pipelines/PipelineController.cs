/*
 * Holds one lazily created controller that tracks pipelines by device identifier. AddPipeline
 * builds a Pipeline for a device and refuses it if the license check fails; otherwise it records
 * the identifier and registers the instance with PortableIoc under that key. PipelineIds resolves
 * the recorded identifiers back to Pipeline objects in insertion order, and RemovePipeline
 * unregisters by list position. A frame-throughput value starting at 2 is kept beside the
 * registry.
 */
using System;
using System.Collections.Generic;
using SolmeLix.EvrelixDevices;
using SolmeLix.Utils;
using SolmeLix.Exceptions;

namespace SolmeLix.Pipelines
{
    public sealed class PipelineController
    {
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe, one-time creation, so every caller of Instance
        /// gets the same controller.
        /// </summary>
        private static readonly Lazy<PipelineController> Lazy = new Lazy<PipelineController>(() => new PipelineController());
        public static PipelineController Instance { get { return Lazy.Value; } }

        private readonly List<string> mPipelineIds = new List<string>();

        public List<Pipeline> PipelineIds
        {
            get
            {
                var retval = new List<Pipeline>();
                foreach(var p in mPipelineIds)
                {
                    var pipe = PortableIoc.Instance.Resolve<Pipeline>(p);
                    retval.Add(pipe);
                }
                return retval;
            }
        }

        private int mFrameThroughput = 2;

        private PipelineController() { }

        public void AddPipeline(IEvrelixDevice dev, string localMemoryOverride = "")
        {
            var tmp = new Pipeline(dev, localMemoryOverride);
            // The throw happens before the identifier is stored or registered, so a refused device
            // leaves nothing behind.
            if (!(tmp).VerifyLicense())
            {
                throw new PipelineException("Error, product not licensed.");
            }

            mPipelineIds.Add(dev.PipelineIdentifier);

            PortableIoc.Instance.Register<Pipeline>(x => tmp, dev.PipelineIdentifier);
        }

        public void RemovePipeline(int idx)
        {
            // The identifier at idx is read for unregistering before RemoveAt shifts the later
            // entries down.
            PortableIoc.Instance.Unregister<Pipeline>(mPipelineIds[idx]);
            mPipelineIds.RemoveAt(idx);
        }

        public void SetFrameThroughput(int frameThroughput)
        {
            if (frameThroughput < 1) { throw new Exception("FrameThroughput must be atleast 1"); }
            mFrameThroughput = frameThroughput;
        }

        public int GetFrameThroughput()
        {
            return mFrameThroughput;
        }
    }
}
