/*
 * Holds a set of controller settings as public properties and moves them to and from an XML file
 * with XmlSerializer. XmlSerialize writes the current object to a path, and the static
 * XmlDeserialize builds a new object from such a file. The class does no validation, so values
 * pass through exactly as stored. Each property is mapped to an element of the same name under the
 * FlxControllerConfig root.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

using torneTec.CmnDSValueAccessCore;

namespace torneTec.CmnDSValueAccess
{
    /// <summary>
    /// Fixes the root element name, so the file format does not depend on the class name.
    /// </summary>
    [XmlRoot("FlxControllerConfig")]
    public class FlxControllerConfig : IFlxControllerConfig
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. Properties start at their type
        /// defaults (0 or false) and keep them when an element is absent from the file.
        /// </summary>
        public FlxControllerConfig()
        { }

        public bool XmlSerialize(string fullFilePathName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(FlxControllerConfig));
            // StreamWriter creates the file or overwrites an existing one. It throws if the
            // directory does not exist or the file cannot be opened.
            TextWriter tw = new StreamWriter(fullFilePathName);
            try
            {
                serializer.Serialize(tw, this);
            }
            finally
            {
                // Closing in finally releases the file even when serialization throws, and the
                // exception still propagates to the caller.
                tw.Close();
            }
            // Reaching this line means the write succeeded. Failures surface as exceptions, never
            // as false.
            return true;
        }

        /// <summary>
        /// Throws on a missing file or malformed XML. XmlSerializer wraps parse errors in
        /// InvalidOperationException, including a value outside a property's range, such as 300 for
        /// a byte element.
        /// </summary>
        public static FlxControllerConfig XmlDeserialize(string fullFilePathName)
        {
            // A new serializer is built on each call; nothing is cached between the two methods.
            XmlSerializer deserializer = new XmlSerializer(typeof(FlxControllerConfig));
            TextReader tr = new StreamReader(fullFilePathName);
            // Initialised to null so the variable is definitely assigned before the try block.
            FlxControllerConfig res = null;
            try
            {
                // The cast matches because the serializer was created for this exact type.
                res = (FlxControllerConfig)deserializer.Deserialize(tr);
            }
            finally
            {
                tr.Close();
            }
            return res;
        }

        #region --- Properties ---------------------------

        /// <summary>
        /// Each element name matches its property name. Because the name is fixed in the attribute,
        /// renaming a property keeps existing files readable as long as the attribute text is left
        /// alone.
        /// </summary>
        [XmlElement("pChannel")]
        public FlxChannelType pChannel { get; set; }

        [XmlElement("pWakeupChannel")]
        public FlxChannelType pWakeupChannel { get; set; }

        /// <summary>
        /// XmlSerializer writes float values in culture-invariant form, so files read the same
        /// under any locale.
        /// </summary>
        [XmlElement("fGdBit")]
        public float fGdBit { get; set; }

        /// <summary>
        /// Int16 properties accept -32768 to 32767 and byte properties 0 to 255. Larger numbers in
        /// the file make XmlDeserialize fail rather than wrap.
        /// </summary>
        [XmlElement("sGdCycle")]
        public Int16 sGdCycle { get; set; }

        [XmlElement("fGdMaxInitializationError")]
        public float fGdMaxInitializationError { get; set; }

        [XmlElement("fGdMicrotick")]
        public float fGdMicrotick { get; set; }

        [XmlElement("fGdMacrotick")]
        public float fGdMacrotick { get; set; }

        [XmlElement("sPKeySlotID")]
        public Int16 sPKeySlotID { get; set; }

        [XmlElement("byPWakeupPattern")]
        public byte byPWakeupPattern { get; set; }

        /// <summary>
        /// bool elements are written as true or false.
        /// </summary>
        [XmlElement("bPSingleSlotEnabled")]
        public bool bPSingleSlotEnabled { get; set; }

        [XmlElement("byPSamplesPerMicrotick")]
        public byte byPSamplesPerMicrotick { get; set; }

        [XmlElement("sPRateCorrectionOut")]
        public Int16 sPRateCorrectionOut { get; set; }

        [XmlElement("sPOffsetCorrectionOut")]
        public Int16 sPOffsetCorrectionOut { get; set; }

        [XmlElement("sPMicroPerMacroNom")]
        public Int16 sPMicroPerMacroNom { get; set; }

        [XmlElement("iPMicroPerCycle")]
        public Int32 iPMicroPerCycle { get; set; }

        [XmlElement("byPMicroInitialOffsetB")]
        public byte byPMicroInitialOffsetB { get; set; }

        [XmlElement("byPMicroInitialOffsetA")]
        public byte byPMicroInitialOffsetA { get; set; }

        [XmlElement("byPMaxPayloadLengthDynamic")]
        public byte byPMaxPayloadLengthDynamic { get; set; }

        [XmlElement("byPMacroInitialOffsetB")]
        public byte byPMacroInitialOffsetB { get; set; }

        [XmlElement("byPMacroInitialOffsetA")]
        public byte byPMacroInitialOffsetA { get; set; }

        [XmlElement("sPLatestTx")]
        public Int16 sPLatestTx { get; set; }

        [XmlElement("bPKeySlotUsedForSync")]
        public bool bPKeySlotUsedForSync { get; set; }

        [XmlElement("bPKeySlotUsedForStartup")]
        public bool bPKeySlotUsedForStartup { get; set; }

        [XmlElement("byPExternRateCorrection")]
        public byte byPExternRateCorrection { get; set; }

        [XmlElement("byPExternOffsetCorrection")]
        public byte byPExternOffsetCorrection { get; set; }

        [XmlElement("sPdMaxDrift")]
        public Int16 sPdMaxDrift { get; set; }

        [XmlElement("iPdListenTimeout")]
        public Int32 iPdListenTimeout { get; set; }

        [XmlElement("byPDelayCompensationB")]
        public byte byPDelayCompensationB { get; set; }

        [XmlElement("byPDelayCompensationA")]
        public byte byPDelayCompensationA { get; set; }

        [XmlElement("byPDecodingCorrection")]
        public byte byPDecodingCorrection { get; set; }

        [XmlElement("sPdAcceptedStartupRange")]
        public Int16 sPdAcceptedStartupRange { get; set; }

        [XmlElement("byPClusterDriftDamping")]
        public byte byPClusterDriftDamping { get; set; }

        [XmlElement("byPAllowPassiveToActive")]
        public byte byPAllowPassiveToActive { get; set; }

        [XmlElement("bPAllowHaltDueToClock")]
        public bool bPAllowHaltDueToClock { get; set; }

        [XmlElement("byGSyncNodeMax")]
        public byte byGSyncNodeMax { get; set; }

        [XmlElement("byGPayloadLengthStatic")]
        public byte byGPayloadLengthStatic { get; set; }

        [XmlElement("sGOffsetCorrectionStart")]
        public Int16 sGOffsetCorrectionStart { get; set; }

        [XmlElement("sGNumberOfStaticSlots")]
        public Int16 sGNumberOfStaticSlots { get; set; }

        [XmlElement("sGNumberOfMinislots")]
        public Int16 sGNumberOfMinislots { get; set; }

        [XmlElement("byGNetworkManagementVectorLength")]
        public byte byGNetworkManagementVectorLength { get; set; }

        [XmlElement("byGMaxWithoutClockCorrectionPassive")]
        public byte byGMaxWithoutClockCorrectionPassive { get; set; }

        [XmlElement("byGMaxWithoutClockCorrectionFatal")]
        public byte byGMaxWithoutClockCorrectionFatal { get; set; }

        [XmlElement("sGMacroPerCycle")]
        public Int16 sGMacroPerCycle { get; set; }

        [XmlElement("byGListenNoise")]
        public byte byGListenNoise { get; set; }

        [XmlElement("sGdWakeupSymbolTxLow")]
        public Int16 sGdWakeupSymbolTxLow { get; set; }

        [XmlElement("sGdWakeupSymbolTxIdle")]
        public Int16 sGdWakeupSymbolTxIdle { get; set; }

        [XmlElement("sGdWakeupSymbolRxWindow")]
        public Int16 sGdWakeupSymbolRxWindow { get; set; }

        [XmlElement("sGdWakeupSymbolRxLow")]
        public Int16 sGdWakeupSymbolRxLow { get; set; }

        [XmlElement("sGdWakeupSymbolRxIdle")]
        public Int16 sGdWakeupSymbolRxIdle { get; set; }

        [XmlElement("byGdTSSTransmitter")]
        public byte byGdTSSTransmitter { get; set; }

        [XmlElement("byGdSymbolWindow")]
        public byte byGdSymbolWindow { get; set; }

        [XmlElement("sGdStaticSlot")]
        public Int16 sGdStaticSlot { get; set; }

        [XmlElement("fGdSampleClockPeriod")]
        public float fGdSampleClockPeriod { get; set; }

        [XmlElement("sGdNIT")]
        public Int16 sGdNIT { get; set; }

        [XmlElement("byGdMiniSlotActionPointOffset")]
        public byte byGdMiniSlotActionPointOffset { get; set; }

        [XmlElement("byGdMinislot")]
        public byte byGdMinislot { get; set; }

        [XmlElement("byGdDynamicSlotIdlePhase")]
        public byte byGdDynamicSlotIdlePhase { get; set; }

        [XmlElement("byGdCASRxLowMax")]
        public byte byGdCASRxLowMax { get; set; }

        [XmlElement("byGdActionPointOffset")]
        public byte byGdActionPointOffset { get; set; }

        /// <summary>
        /// This is the last mapped property. Every property here has both a getter and a setter,
        /// which XmlSerializer requires to round-trip it.
        /// </summary>
        [XmlElement("byGColdStartAttempts")]
        public byte byGColdStartAttempts { get; set; }
        #endregion
    }
}
