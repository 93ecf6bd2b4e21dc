/*
 * Converts orientation quaternions into three Euler angle channels, PHI, THETA and PSI, in
 * degrees. The quaternions are read from four ORIENTATION input channels in the order q0 to q3.
 * ConfigureTransform builds the channels once, and VerifyChanConfiguration checks the counts and
 * input types, throwing rather than returning false. ProcessData then writes one angle triple per
 * input sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Exceptions;
using static System.Math;
using static SolmeLix.Utils.ChannelTypes;
using static SolmeLix.Utils.Units;

namespace SolmeLix.Transforms
{
    public class TransformOrientation : Transform
    {
        private static string[] sEulerNames = new string[] { "PHI", "THETA", "PSI" };

        public TransformOrientation() : base()
        {
            Name = "Orientation";
        }

        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            // Given ids are used only when their count is a non-zero multiple of three, and only
            // the first three are taken.
            var doOutputGUIDsExist = outputGUIDs.Count != 0 && ((outputGUIDs.Count % 3) == 0);
            if(!Initialized)
            {
                SetInputChannelCounts(4);
                SetOutputChannelCounts(3);

                foreach(var chan in transformInputChans)
                {
                    AddIChan(chan);
                }

                for (int i = 0; i < 3; i++)
                {
                    // Each angle channel is built from input i, so the inputs must already have
                    // been added before this loop runs.
                    var s = new ChannelTransform(InputChannels[i], sEulerNames[i], DEGS)
                    {
                        Type = SolmeLix.Utils.ChannelTypes.UNKNOWN,
                        InternalName = "ANGLE_" + sEulerNames[i]
                    };

                    if(doOutputGUIDsExist)
                    {
                        s.Id = outputGUIDs[i];
                    }

                    AddOChan(s);
                    // Each angle is recorded as depending on all four quaternion inputs.
                    ChannelParentMap.Add(s.Id, InputChans.Keys.ToArray());
                }

                Initialized = true;
            }
        }

        public override bool VerifyChanConfiguration()
        {
            if(InputChannels.Count != 4 || OutputChannels.Count != 3)
            {
                throw new TransformChainException("Error: Input channel count must be 4, output channel count must be 3.");
            }

            foreach(var inputChannel in InputChannels)
            {
                if (inputChannel.Type != ORIENTATION)
                {
                    throw new TransformChainException(String.Format("Error: Channel {0} is the wrong type, input channels must be of type ORIENTATION", inputChannel.Id));
                }
            }

            return true;
        }

        public override void ProcessData()
        {
            // q0, q1, q2, q3
            double q0, q1, q2, q3;
            //go through each sample in each input channel, use it to calc PHI,THETA,PSI and dump on corresponding output channel
            for (int i = 0; i < InputChannels[0].Samples.Count; i++)
            {
                q0 = InputChannels[0].Samples[i];
                // The vector part is negated, so the angles are computed from the conjugate
                // quaternion.
                q1 = -InputChannels[1].Samples[i];
                q2 = -InputChannels[2].Samples[i];
                q3 = -InputChannels[3].Samples[i];

                //Euler Angle Calcs
                var m11 = 2 * Pow(q0, 2) - 1 + 2 * Pow(q1, 2);
                var m12 = 2 * (q1 * q2 - q0 * q3);
                var m13 = 2 * (q1 * q3 + q0 * q2);
                var m23 = 2 * (q2 * q3 - q0 * q1);
                var m33 = 2 * Pow(q0, 2) - 1 + 2 * Pow(q3, 2);

                // For the identity quaternion (q0 = 1, q1 = q2 = q3 = 0), m11 and m33 are 1 and
                // the rest are 0, so all three angles come out as 0. Theta uses atan(m13 / sqrt(1
                // - m13²)), which equals asin(m13) for |m13| < 1; at m13 = ±1 the division gives
                // infinity and theta becomes ∓90.
                var phi = Atan2(m23, m33) * (180 / PI);

                //theta via atan instead of asin
                var theta = -Atan(m13 / Sqrt(1 - Pow(m13, 2))) * (180 / PI);

                var psi = Atan2(m12, m11) * (180 / PI);

                //add each angle to the correct output channel
                OutputChannels[0].AddSample(phi, false, true);
                // Every angle sample is written with lost flag false and trigger flag true,
                // whatever the input flags are.
                OutputChannels[1].AddSample(theta, false, true);
                OutputChannels[2].AddSample(psi, false, true);
            }
        }
    }
}
