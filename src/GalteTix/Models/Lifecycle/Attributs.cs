/*
 * Lists lifecycle maturity states and the attribute names that a graph request can ask for, the
 * latter mapped to their wire names through EnumMember.
 */
#region

using System.Runtime.Serialization;
using Newtonsoft.Json;

#endregion

namespace GalteTix.Models.Lifecycle
{
    /// <summary>
    /// Different maturity states
    /// </summary>
    public enum MaturityStates
    {
        /// <summary>
        /// As the first member, OBSOLETE is 0 and so is the enum's default value.
        /// </summary>
        OBSOLETE,
        RELEASED,
        IN_WORK,
        FROZEN,
        PRIVATE
    }

    /// <summary>
    /// Attributes that can be requested in a graph request
    /// </summary>
    public enum GraphRequestAttribut
    {
        [EnumMember(Value = "name")]
        Name,
        [EnumMember(Value = "revision")]
        Revision,
        /// <summary>
        /// EnumMember values give the serialized names where a converter honors them, such as
        /// Newtonsoft's StringEnumConverter; underscores in the C# names replace the dots that
        /// identifiers can't hold.
        /// </summary>
        [EnumMember(Value = "EnterpriseExtension.V_PartNumber")]
        EnterpriseExtension_V_PartNumber,
        [EnumMember(Value = "owner")]
        Owner,
        [EnumMember(Value = "policy")]
        Policy,
        [EnumMember(Value = "type")]
        Type,
        [EnumMember(Value = "project")]
        Project,
        [EnumMember(Value = "ispublished")]
        Ispublished,
        [EnumMember(Value = "reserved")]
        Reserved,
        [EnumMember(Value = "reservedby")]
        ReservedBy,
        [EnumMember(Value = "organization")]
        Organization,
        [EnumMember(Value = "PLMReference.V_versionComment")]
        PLMReference_V_versionComment,
        [EnumMember(Value = "vault")]
        Vault,
        [EnumMember(Value = "XCADRepExtension.V_CADFileOrigin")]
        XCADRepExtension_V_CADFileOrigin
    }
}
