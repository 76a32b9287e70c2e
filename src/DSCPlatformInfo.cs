/*
 * Describes one platform together with a flat set of child platforms keyed by name. Each Get...For
 * lookup goes through TryGetInfoFor, which checks this object's own name first and then only its
 * direct children, never grandchildren. Unknown names give null, or -1 for the numeric getters.
 * PartialClear drops the children and the variable description but keeps every other setting.
 */
using System.Collections.Generic;

using torneTec.Common.BasicVarDesc;
using torneTec.InterfaceDefinitions.PlatformManagement;

namespace torneTec.CmnDSValueAccess
{
    public class DSCPlatformInfo : IDSCPlatformInfo
    {
        public DSCPlatformInfo(
            string platformName,
            IPlatformObject platformObject,
            PlatformInfoType platformType)
        {
            PlatformName = platformName;
            PlatformObject = platformObject;
            PlatformType = platformType;
            NetConnection = false;
            VariableDescription = null;

            ExpStorageFilePath = null;
            ApplicationImageFilePath = null;
            ApplicationUUID = null;
            SDFFilePath = null;
            TRCFilePath = null;
            IPAddress = null;
            BoardName = null;
            ProcessorName = null;

            // -1 marks an unset value. It is also what GetServiceIDFor and
            // GetBaseTaskSamplingPeriodFor return for unknown names, so callers cannot tell the
            // two cases apart.
            ServiceID = -1;
            BaseTaskSamplingPeriod = -1;
            ChildInfos = new Dictionary<string, DSCPlatformInfo>();
        }

        #region  IDSCPlatformInfo interface members

        public IPlatformObject PlatformObject { get; set; }
        public IVDVariableDescription VariableDescription { get; set; }
        /// <summary>
        /// Each child is keyed by its PlatformName at AddChild time. Because that name has a
        /// private setter, the key cannot drift from the child's name afterwards.
        /// </summary>
        private Dictionary<string, DSCPlatformInfo> ChildInfos { get; set; }
        /// <summary>
        /// The constructor does not set it, so it stays false until assigned. Nothing in this class
        /// reads it when deciding whether children exist.
        /// </summary>
        public bool IsGroup { get; set; }
        public bool NetConnection { get; set; }
        public PlatformInfoType PlatformType { get; set; }

        public string ExpStorageFilePath { get; set; }
        public string ApplicationImageFilePath { get; set; }
        public string ApplicationUUID { get; set; }
        public string SDFFilePath { get; set; }
        public string TRCFilePath { get; set; }
        public string IPAddress { get; set; }

        /// <summary>
        /// Only the constructor assigns it, which keeps it stable both as a dictionary key and as
        /// the self-match in TryGetInfoFor.
        /// </summary>
        public string PlatformName { get; private set; }
        public string BoardName { get; set; }
        public string ProcessorName { get; set; }

        public int ServiceID { get; set; }
        public double BaseTaskSamplingPeriod { get; set; }

        public string GetApplicationUUIDFor( string platformName )
        {
            DSCPlatformInfo platformInfo = TryGetInfoFor( platformName );
            if ( null != platformInfo )
            {
                return platformInfo.ApplicationUUID;
            }
            return null;
        }
        public string GetProcessorNameFor( string platformName )
        {
            DSCPlatformInfo platformInfo = TryGetInfoFor( platformName );
            if ( null != platformInfo )
            {
                return platformInfo.ProcessorName;
            }
            return null;
        }
        public string GetBoardNameFor( string platformName )
        {
            DSCPlatformInfo platformInfo = TryGetInfoFor( platformName );
            if ( null != platformInfo )
            {
                return platformInfo.BoardName;
            }
            return null;
        }
        public int GetServiceIDFor( string platformName )
        {
            DSCPlatformInfo platformInfo = TryGetInfoFor( platformName );
            if ( null != platformInfo )
            {
                return platformInfo.ServiceID;
            }
            return -1;
        }
        public double GetBaseTaskSamplingPeriodFor( string platformName )
        {
            DSCPlatformInfo platformInfo = TryGetInfoFor( platformName );
            if ( null != platformInfo )
            {
                return platformInfo.BaseTaskSamplingPeriod;
            }
            return -1;
        }

        public List<IDSCPlatformInfo> GetChilds()
        {
            // Returns a new list on each call. Adding to or removing from that list leaves
            // ChildInfos untouched, although its elements are the same child objects.
            return new List<IDSCPlatformInfo>( ChildInfos.Values );
        }

        public List<string> GetChildPlatformNames()
        {
            List<string> names = new List<string>();
            foreach ( string name in ChildInfos.Keys )
            {
                names.Add( name );
            }
            return names;
        }

        /// <summary>
        /// Order follows the dictionary's enumeration, and a child whose BoardName is unset
        /// contributes a null entry.
        /// </summary>
        public List<string> GetChildBoardNames()
        {
            List<string> names = new List<string>();
            foreach ( string key in ChildInfos.Keys )
            {
                names.Add( ChildInfos [ key ].BoardName );
            }
            return names;
        }

        public List<string> GetChildApplicationUUIDs()
        {
            List<string> uuids = new List<string>();
            foreach ( string key in ChildInfos.Keys )
            {
                uuids.Add( ChildInfos [ key ].ApplicationUUID );
            }
            return uuids;
        }

        /// <summary>
        /// Keeps the paths, identifiers and platform object. Only the child set and the variable
        /// description are reset, ready for children to be added again.
        /// </summary>
        public void PartialClear()
        {
            ChildInfos.Clear();
            VariableDescription = null;
        }

        public void AddChild( DSCPlatformInfo child )
        {
            // Dictionary.Add throws ArgumentException for a second child with the same name, and
            // ArgumentNullException when the child's name is null.
            ChildInfos.Add( child.PlatformName, child );
        }

        public IVDVariableDescription GetVariableDescriptionFor( string platformName )
        {
            DSCPlatformInfo platformInfo = TryGetInfoFor( platformName );
            if ( null != platformInfo )
            {
                return platformInfo.VariableDescription;
            }
            return null;
        }

        public List<IPlatformObject> GetChildPlatformObjects()
        {
            List<IPlatformObject> childPlatformObjects = new List<IPlatformObject>();

            foreach ( string key in ChildInfos.Keys )
            {
                childPlatformObjects.Add( ChildInfos[ key ].PlatformObject );
            }

            return childPlatformObjects;
        }

        /// <summary>
        /// Tries the get information for the platform with the given
        /// name. The search includes also the parent platform even 
        /// if its name has not been set as a child.
        /// </summary>
        /// <param name="platformName">The name of the platform for which the info is needed.</param>
        private DSCPlatformInfo TryGetInfoFor( string platformName )
        {
            // The parent wins when a child shares its name: with PlatformName "A" and a child also
            // named "A", a lookup of "A" returns the parent. Checking this first also lets a null
            // name match a parent whose PlatformName is null, before TryGetValue is reached, which
            // throws on a null key.
            if ( PlatformName == platformName )
            {
                return this;
            }
            DSCPlatformInfo child = null;
            // A missing name leaves child null, which is returned as not found.
            ChildInfos.TryGetValue( platformName, out child );
            return child;
        }

        #endregion
    }
}
