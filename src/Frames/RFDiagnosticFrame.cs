/*
 * Diagnostic frame that is always tagged TRIGNO_RF under TrignoRfDataSource.RfDiagnosticGuid and
 * never marked dropped; it carries a slot number and a string of radio data.
 */
using SolmeLix.DataSources;
using SolmeLix.EvrelixDevices;

namespace SolmeLix.Frames
{
    internal class RFDiagnosticFrame : FwFrame
    {
        public int Slot;
        public string RadioData;

        public RFDiagnosticFrame(uint frameNumber, int slot, string binaryInformation)
        {
            DSType = SourceType.TRIGNO_RF;
            ComponentId = TrignoRfDataSource.RfDiagnosticGuid;
            FrameNumber = frameNumber;
            DroppedFrame = false;
            Slot = slot;
            RadioData = binaryInformation;
        }

    }
}
