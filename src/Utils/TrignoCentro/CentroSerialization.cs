/*
 * Runs a full firmware update of one Centro microcontroller as a fixed sequence. It lists the
 * microcontrollers and picks the target's serial number, uploads the image into Centro memory, and
 * switches to the bootloader. It then starts the update, fully resets the unit and deletes the
 * uploaded file. Every step uses the same BaseComms passed by ref, and the first failing step ends
 * the sequence with its own non-zero code.
 */
using SolmeLix.Utils.Trigno;
using System.Diagnostics;

namespace SolmeLix.Utils.TrignoCentro
{
    internal class CentroSerialization
    {
        /// <summary>
        /// Values other than SOM equal the matching CentroMicrocontroller.Role byte (RADIO_0 to
        /// RADIO_3 are 0 to 3, DAIO is 8), and the target is found by comparing these bytes; SOM
        /// matches no listed role.
        /// </summary>
        internal enum CENTRO_CONTROLLER : byte
        {
            SOM = 0xF,

            RADIO_0 = 0,
            RADIO_1,
            RADIO_2,
            RADIO_3,

            DAIO = 0x8
        }

        /// <summary>
        /// Returns 0 on success, 2 when the unit lists no microcontrollers, and 3 to 7 for the
        /// upload, bootloader, update, reset and delete steps, in that order.
        /// </summary>
        internal static int UpdateCentroFromFile(CENTRO_CONTROLLER controller, string fileName, byte[] file,
                                                  ref BaseComms centroComm)
        {
            
            /* Init variables */
            {
                const string fileDir = "torrent/data/firmware/";

                var watch = Stopwatch.StartNew();

                /* Get current list of Centro microcontrollers */
                TrignoCentroUtils.CentroMicrocontroller[] centroMicrocontrollers =
                    TrignoCentroUtils.GetListOfMicrocontrollers(ref centroComm);
                if (centroMicrocontrollers.Length == 0)
                {
                    return 2;
                }

                {
                    /* Get Centro device to be changed */
                    byte[] serialNumber = new byte[16];
                    // SOM is sent as device type 0 with the serial number array left as allocated;
                    // any other controller is sent as type 1 with the serial of the listed
                    // microcontroller whose role matches.
                    if (controller != CENTRO_CONTROLLER.SOM)
                    {
                        foreach (TrignoCentroUtils.CentroMicrocontroller mcu in centroMicrocontrollers)
                        {
                            // When several entries share the role, the last one in the list wins.
                            if ((byte)mcu.mRole == (byte)controller)
                            {
                                serialNumber = mcu.SerialNumber;
                            }
                        }
                    }

                    /* Add file to Centro memory */
                    if (!TrignoCentroUtils.AddFileToCentroMemory(fileDir + fileName, file, ref centroComm))
                    {
                        return 3;
                    }

                    /* Change Centro connection to bootloader */
                    if (!TrignoCentroUtils.EnterDFUMode(ref centroComm))
                    {
                        return 4;
                    }

                    /* Start firmware update of Centro device */
                    if (!TrignoCentroUtils.UpdateFirmware((byte)((controller == CENTRO_CONTROLLER.SOM) ? 0 : 1),
                                                          serialNumber, fileName, ref centroComm))
                    {
                        return 5;
                    }

                    /* Reset Centro system */
                    if (!TrignoCentroUtils.FullReset(ref centroComm))
                    {
                        return 6;
                    }

                    /* Delete file from Centro memory */
                    if (!TrignoCentroUtils.DeleteFile(fileDir + fileName, ref centroComm))
                    {
                        return 7;
                    }

                    watch.Stop();
                    // Elapsed time uses integer division, so 2500 ms is reported as 2 s.
                    ApiTrace.Message(string.Format("Firmware Update Complete: {0} took {1}s to complete.", fileName,
                                                   watch.ElapsedMilliseconds / 1000));

                    return 0;
                }
            }
        }
    }
}
