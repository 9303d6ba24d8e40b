/*
 * Defines three groups of types. The first are plain holders for cases, objects and knowledge-base
 * entries, each filled from XML attributes. The second, DatasheetOptions, reads and writes
 * per-user view and print options as string values under a registry key path built from the login
 * name. The third, AccessControlHelper, deserializes an access-control XML document into roles,
 * users and privilege rights, and caches the latest parse in a static field. Its private extension
 * methods look roles up in that cached instance, so Parse must run before them; CheckPrivilege
 * does this through its access-list callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Bravilio.ixreRio.Service.ABE.ExplorerObjects;
using System.Xml.Linq;
using System.Security.Principal;
using System.Web.Security;
using System.Web;
using Newtonsoft.Json.Linq;
using Bravilio.ixreRio.ABE.Messaging;
using System.IO;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles; 

namespace Bravilio.ixreRio.Service.ABE
{
    /// <summary>
    /// Adds Case and Status text to a FolderObject; nothing in this document sets or reads them.
    /// </summary>
    public class UnFiledObject : FolderObject
    {
        public string Case { get; set; }
        public string Status { get; set; }
    }

    public class ABECase
    {
        public ABECase() { }
        public string Name { get; set; }
        public string Governing { get; set; }

        /// <summary>
        /// The Name attribute is required: if it is missing, Attribute returns null and reading
        /// Value throws. Governing is optional; when it is absent the exception is swallowed and
        /// Governing stays null.
        /// </summary>
        public ABECase(XElement elem)
        {
            Name = elem.Attribute("Name").Value;
            try
            { Governing = elem.Attribute("Governing").Value; }
            catch(Exception) { }
        }
    }

    public class ABEObj
    {
        public ABEObj() { }
        /// <summary>
        /// Only the four attribute names matched below are copied; any other attribute is ignored.
        /// Folders, FolderPath, FolderOIDs and Cases are never filled from XML and must be set by
        /// the caller.
        /// </summary>
        public ABEObj(XElement elem)
        {
            foreach (var attr in elem.Attributes())
            {
                // XName.ToString puts a namespaced attribute in "{namespace}local" form, so only
                // attributes without a namespace can match these cases.
                string s_attrName = attr.Name.ToString();
                switch (s_attrName)
                {
                    case "OID":
                        OID = elem.Attribute("OID").Value;
                        break;
                    case "KnownName":
                        KnownName = elem.Attribute("KnownName").Value;
                        break;
                    case "Editable":
                        Editable = elem.Attribute("Editable").Value;
                        break;
                    case "Name":
                        Name = elem.Attribute("Name").Value;
                        break;
                }
            }
        }

        public string OID { get; set; }
        public string KnownName { get; set; }
        public string Editable { get; set; }
        public string Name { get; set; }
        public string Folders { get; set; }
        public string FolderPath { get; set; }
        public string FolderOIDs { get; set; }

        private ABECase[] cases;

        /// <summary>
        /// Builds the request object {"OID": &lt;OID&gt;, "ExcludeDrawingItems": "1"}; the flag is
        /// sent as the string "1", not as a number.
        /// </summary>
        public JObject JOID()
        {
            JObject oRes = new JObject();
            oRes["OID"] = OID;
            oRes.Add("ExcludeDrawingItems","1");
            return oRes;
        }

        public JObject JAttributes()
        {
            // OID is pasted in without quotes, and JObject.Parse reads the single-quoted and
            // unquoted names leniently. An OID of 123 therefore becomes the integer token 123,
            // while every other field stays a string literal.
            string s = "{AllCases: '1',OID: " + OID + ",AllAttributes: '0',IncludeAssociations: '0',IncludeSystem:'0',IncludeDeprecated: '1',ForceAttributeView: '0',UnitSet: 'DefaultUnits',ClassView: '',CaseName: ''}";
            return JObject.Parse(s);
        }

        public ABECase[] Cases
        {
            get
            {
                return this.cases;
            }
            set
            {
                this.cases = value;
            }
        }
    }
    
    public class KB
    {
         
        public KB() { }
        /// <summary>
        /// All three attributes are required; a missing one makes Value throw on a null attribute.
        /// </summary>
        public KB(XElement elem)
        {
            KBName = elem.Attribute("KBName").Value;
            Display = elem.Attribute("Display").Value;
            CaseFixed = elem.Attribute("CaseFixed").Value;
        }
        public string KBName { get; set; }
        public string Display { get; set; }
        public string CaseFixed { get; set; }


        /// <summary>
        /// Starts as an empty list so Objects can be appended to at once, but the setter accepts
        /// any list, null included.
        /// </summary>
        private List<ABEObj> objects = new List<ABEObj>();
        public List<ABEObj> Objects 
        {
            get
            {
                return this.objects;
            }
            set
            {
                this.objects = value;
            }
        }
    }
    
    /// <summary>
    /// Holds one user's options as two strings. Behavior is a run of flag characters, and Colors is
    /// a ';'-separated list of "R, G, B" triples.
    /// </summary>
    public class DatasheetOptions
    {
        #region values
        /// <summary>
        /// Counting the members, the first fourteen match the fourteen characters of
        /// DefaultBehavior and the last seven match the seven colours of DefaultColor.
        /// </summary>
        public enum OptionsKey
        {
            ShowLocks = 0,          //Custom view
            ShowSecures,
            ShowHolds,
            ShowDerived,
            ShowSecuredValues,
            ShowFieldsUnderline,
            ShowMarkups,
            ModifiedBold,
            ModifiedItalic,
            ModifiedUnderline,
            ShowDraftWatermark,
            ShowSubmittedWaterMark,
            ShowCheckedWatermark,
            ShowIssuedWatermark,
            FieldColour,
            MarkupColour,
            ModifiedColour,
            ReadOnlyBgColour,
            SelectedBgColour,
            SelectedColour,
            WatermarkColour
        }
        #endregion
        //registry
        public static string ViewBehavior_Key = @"ViewBehavior";
        public static string ViewColor_Key = @"ViewColor";

        public static string PrintBehavior_Key = @"PrintBehavior";
        public static string PrintColor_Key = @"PrintColor";
        //Default format
        public static string DefaultBehavior = "11111110100000";    //14 chars
        /// <summary>
        /// The triples are split by ';' and each triple's components by ", ". Because of this,
        /// ToString's joining ';' cannot be told apart from the ones inside Colors except by
        /// position: it is the first ';'.
        /// </summary>
        public static string DefaultColor = "0, 0, 255;0, 0, 255;255, 0, 0;168, 168, 168;192, 192, 192;255, 0, 0;192, 192, 192";  //7 colors
        //temp variants
        private string _userName;             //Init user login id when instantiate
        public DatasheetOptions()
        { }

        /// <summary>
        /// The user name is needed by ListViewOptions and ListPrintOptions. With the parameterless
        /// constructor it stays null, and those methods then read from an empty key path.
        /// </summary>
        public DatasheetOptions(string userName)
        {
            _userName =  userName;
        }

        public string Behavior { get; set; }
        public string Colors { get; set; }
 
        private string registryPath()
        {
            return ABEEnvironment.GetRegistryKeyofUserOptions();
        }

        /// <summary>
        /// Both properties end up non-null, because getDatasFromKey returns an empty string on any
        /// failure. A missing option therefore shows as "" and not as DefaultBehavior or
        /// DefaultColor.
        /// </summary>
        public void ListViewOptions()
        {
            string s_keyPath = getKeyPathofName(_userName);

            Behavior = getDatasFromKey(s_keyPath, DatasheetOptions.ViewBehavior_Key);
            Colors = getDatasFromKey(s_keyPath, DatasheetOptions.ViewColor_Key);
             
        }

        /// <summary>
        /// Works like ListViewOptions but reads the print value names, overwriting whatever
        /// Behavior and Colors held before.
        /// </summary>
        public void ListPrintOptions()
        {
            string s_keyPath = getKeyPathofName(_userName);

            Behavior = getDatasFromKey(s_keyPath, DatasheetOptions.PrintBehavior_Key);
            Colors = getDatasFromKey(s_keyPath, DatasheetOptions.PrintColor_Key);

        }
        private string getKeyPathofName(string userName)
        {
            string s_result = string.Empty;

            if (userName == null)
                return s_result;

            string accountName = userName;
            int slashIndex = userName.IndexOf(@"\");

            if (slashIndex > 0)
            {
                accountName = userName.Substring(slashIndex + 1);
            }

            // The account name is appended directly, with no separator added here.
            return registryPath() + accountName;
        }
        /// <summary>
        /// Reads under HKEY_CURRENT_USER through the 64-bit registry view. A missing key or value
        /// makes OpenSubKey return null or GetValue return null. The resulting exception is caught,
        /// and the method returns an empty string.
        /// </summary>
        private string getDatasFromKey(string s_keypath, string valueName)
        {
            string res = string.Empty;
            if (s_keypath == null)
                return res;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                try
                {
                    using (RegistryKey key = baseKey.OpenSubKey(s_keypath, false))
                        res = key.GetValue(valueName).ToString();
                }
                catch { }
            }
            return res;
        }

        /// <summary>
        /// Writes under HKEY_CURRENT_USER using Registry.CurrentUser, not the explicit 64-bit view
        /// that getDatasFromKey opens.
        /// </summary>
        public void setDatasUnderKey(string s_keypath, string valueName,string datas, StringBuilder response)
        {
           
            // CreateSubKey opens the key or creates it with any missing parents. It sits outside
            // the try, so its exceptions reach the caller and not the response.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(s_keypath))
            {
                try
                {
                    key.SetValue(valueName, datas, RegistryValueKind.String);  
                    key.Close();
                }
                catch (Exception ex)
                {
                    // Clear means each failure replaces the earlier text in response; after two
                    // failed writes only the last message remains.
                    response.Clear().Append(ex.Message);
               
                }
            }
        }

        /// <summary>
        /// Any ServiceMethod other than "SetViewOptions" writes the print values. The behaviour and
        /// colour strings come from the "Behavior" and "Colors" parameters. The user name comes
        /// from the message, not from the one given to the constructor.
        /// </summary>
        public void setDSOptions(MessageInformation message, StringBuilder response)
        {
            JObject parameters = message.Parameters;
            string s_jsonCommand = message.ServiceMethod;
            string userName = message.Username;

            string s_behaviorKey = string.Empty;
            string s_colorKey = string.Empty;
            string s_behavior = string.Empty;
            string s_colors = string.Empty;
            if (s_jsonCommand == "SetViewOptions")
            { s_behaviorKey = DatasheetOptions.ViewBehavior_Key; s_colorKey = DatasheetOptions.ViewColor_Key; }
            else
            { s_behaviorKey = DatasheetOptions.PrintBehavior_Key; s_colorKey = DatasheetOptions.PrintColor_Key; }
            string keyPath = getKeyPathofName(userName);

            // A parameter that is missing leaves its string empty, and that empty string is still
            // written below, clearing the stored option.
            foreach (JProperty property in parameters.Properties())
            {
                if (property.Name == "Behavior")
                {
                    s_behavior = property.Value.ToString();
                }
                if (property.Name == "Colors")
                {
                    s_colors = property.Value.ToString();
                }

            }

            // Both writes are attempted even if the first fails; response then carries the message
            // of the last failure.
            setDatasUnderKey(keyPath, s_behaviorKey, s_behavior, response);
            setDatasUnderKey(keyPath, s_colorKey, s_colors, response);
             
        }
        /// <summary>
        /// Throws if Behavior or Colors is null, so call it after ListViewOptions or
        /// ListPrintOptions. With the defaults the result starts "11111110100000;0, 0, 255;...".
        /// </summary>
        public override string ToString()
        {
            return Behavior.ToString() + ";" + Colors.ToString();
        }
       

    }
}


namespace Bravilio.ixreRio.Service.ABE.Permission
{
    /// <summary>
    /// Access control helper class.
    /// </summary>
    public static class AccessControlHelper
    {
        /// <summary>
        /// Parse the the string to the AccessControl.
        /// </summary>
        /// <param name="accessList">The xml document string of access controll.</param>
        /// <returns></returns>
        public static AccessControl Parse(string accessList)
        {
            // The check, the parse and the result are taken under one lock, and the text is kept
            // only with the access control parsed from it.
            lock (objLock)
            {
                // The document is parsed again only when its text differs by ordinal comparison
                // from the text behind the cached instance. Callers with unchanged text all
                // receive the same shared AccessControl object.
                if (accessControl == null || !string.Equals(accessControlText, accessList, StringComparison.Ordinal))
                {
                    // A null accessList throws from StringReader. A malformed document throws from
                    // Deserialize before either cache field is assigned, so the previous pair
                    // stays in place.
                    using (var reader = System.Xml.XmlReader.Create(new StringReader(accessList)))
                    {
                        var xs = new System.Xml.Serialization.XmlSerializer(typeof(AccessControl));
                        accessControl = (AccessControl)xs.Deserialize(reader);
                        accessControlText = accessList;
                    }
                }
                return accessControl;
            }
        }

        /// <summary>
        /// The role lookups in GetPrivilege and User.HavePrivilege read this field and not the
        /// instance passed to their callers. They only see the most recently parsed document.
        /// </summary>
        internal static AccessControl accessControl = null;

        private static object objLock = new object();
        private static string accessControlText = string.Empty;

        /// <summary>
        /// Maps a request action to the right it needs. An empty right marks a request for the
        /// caller's privilege list instead of a yes/no check.
        /// </summary>
        private static Dictionary<string, string> Actions = new Dictionary<string, string>()
        {
            {"IssueDocuments",  "IssueDocument" },
            { "CheckDocuments", "CheckDocument" },
            //The AccessControl action is to check if the user is one of the administrator of the access controll.
            //So the Access who can has this action can visit permission controll page.
            {"AccessControl", "" }
        };
        /// <summary>
        /// Check if the Current User have the priviledge to do the action.
        /// </summary>
        /// <param name="action">The action name.</param>
        /// <returns></returns>
        public static CheckPrivilegeResult CheckPrivilege(string userName, string action, string CID, Func<string> getAccessList)
        {
            // Checked before the action or access list is looked at, so an empty user is refused
            // even for unknown actions.
            if (string.IsNullOrEmpty(userName))
            {
                return CheckPrivilegeResult.NotAuthorized(action, CID);
            }
            CheckPrivilegeResult result = new CheckPrivilegeResult();
            // An action missing from the map returns a default result, with DeniedOrPrivilegeList
            // false and Detail null. The access list is never read in this case.
            if (!Actions.ContainsKey(action))
            {
                return result;
            }
            var requiredRight = Actions[action];
            // The callback runs on every mapped request; Parse decides whether its text needs
            // deserializing again.
            var accessList = getAccessList(); 
            AccessControl accessControl = Parse(accessList);
            // For "AccessControl" the result is flagged true and Detail carries JSON such as
            // {"List":[...],"Action":"AccessControl","CID":"..."}, not a denial.
            if (string.IsNullOrEmpty(requiredRight))
            {
                result.DeniedOrPrivilegeList = true;
                // A user without any right gets an empty list.
                List<PrivilegeRight> list = InternalGetPrivilegeList(userName, accessControl);
                var privilegeList = new { List = list, Action = action, CID = CID };
                result.Detail = Newtonsoft.Json.JsonConvert.SerializeObject(privilegeList);
            }
            else
            {
                // For "IssueDocuments" the required right is "IssueDocument". A grant returns
                // false in DeniedOrPrivilegeList; otherwise the result comes from NotAuthorized.
                if (InternalCheckPrivilege(userName, requiredRight, accessControl))
                {
                    result.DeniedOrPrivilegeList = false;
                    return result;
                }
                return CheckPrivilegeResult.NotAuthorized(action, CID);
            }
            return result;
        }

        /// <summary>
        /// Checks the user's own roles first. Groups are consulted only when that fails and the
        /// process is one of the two adapters. A user missing from Users gets null from GetUser,
        /// which HavePrivilege treats as no privilege.
        /// </summary>
        private static bool InternalCheckPrivilege(string userName, string requiredRight, AccessControl accessControl)
        {
            var user = accessControl.GetUser(userName);
            if (user.HavePrivilege(requiredRight))
            {
                return true;
            }
            // The group lookup through LDAPUtility is gated on the running process name; in any
            // other process only direct role grants count.
            Process currentProcess = Process.GetCurrentProcess();
            if (currentProcess.ProcessName == "ServiceAdapter" || currentProcess.ProcessName == "ResourceAdapter")
            {
                foreach (var group in LDAPUtility.ContainMember(accessControl.Users, userName))
                {
                    if (group.HavePrivilege(requiredRight))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Gets the privilege list of the specified user.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="accessControl">The access control.</param> 
        /// <returns></returns>
        internal static List<PrivilegeRight> InternalGetPrivilegeList(string userName, AccessControl accessControl)
        {
            // Starts from the rights of the user's own roles. In adapter processes it adds group
            // rights, unless CheckUserPrincipal rejects the user, in which case only the direct
            // rights are returned.
            var user = accessControl.GetUser(userName);
            var list = user.GetPrivilege();
            Process currentProcess = Process.GetCurrentProcess();
            if (currentProcess.ProcessName == "ServiceAdapter" || currentProcess.ProcessName == "ResourceAdapter")
            {
                // ToList materializes the lazy Union chain, so the caller gets a fixed list.
                if (!LDAPUtility.CheckUserPrincipal(userName))
                {
                    return list.ToList();
                }
                //find everygroup of the user belongs to.
                foreach (var group in LDAPUtility.ContainMember(accessControl.Users, userName))
                {
                    //union the privilege list of every group.
                    list = list.Union(group.GetPrivilege());
                }             
            }
            return list.ToList();
        }
        #region Helper Methods

        /// <summary>
        /// Gets the priviledge list of an user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        private static IEnumerable<PrivilegeRight> GetPrivilege(this User user)
        {
            // Union uses PrivilegeRight.Equals, which compares names only, and keeps the first
            // entry seen for each name. If role A grants Edit with Granted "1" and a later role B
            // has Edit with "2", the list holds A's "1" entry.
            IEnumerable<PrivilegeRight> list = new List<PrivilegeRight>();
            if (user != null)
            {
                // Role names with no matching role are skipped. A null RoleName list makes the
                // foreach throw.
                foreach (var roleName in user.RoleName)
                {
                    var role = accessControl.GetRole(roleName);
                    if (role != null)
                        list = list.Union(role.PrivilegeRight);
                }
            }
            return list;
        }
        /// <summary>
        /// Check if the specified user have the required privilege.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="requiredRight">The required privilege.</param>
        /// <returns></returns>
        private static bool HavePrivilege(this User user, string requiredRight)
        {
            // Stops at the first role that grants the right. An unknown role name yields null,
            // which Role.HavePrivilege returns false for.
            if (user != null)
            {
                foreach (var roleName in user.RoleName)
                {
                    var role = accessControl.GetRole(roleName);
                    if (role.HavePrivilege(requiredRight))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Check if the specified role have the required privilege.
        /// </summary>
        /// <param name="role">The role.</param>
        /// <param name="requiredReight">The required privilege.</param>
        /// <returns></returns>
        private static bool HavePrivilege(this Role role, string requiredReight)
        {
            // Only the first right with a matching name is looked at. It grants only when Granted
            // is exactly "2", even if a later duplicate differs.
            if (role != null)
            {
                foreach (var right in role.PrivilegeRight)
                {
                    if (right.Name == requiredReight)
                    {
                        return right.Granted == "2";
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Gets the specified role, Returns null if there is no matched role.
        /// </summary>
        /// <param name="control">The access control.</param>
        /// <param name="roleName">The role name.</param>      
        /// <returns></returns>
        private static Role GetRole(this AccessControl control, string roleName)
        {
            if (string.IsNullOrEmpty(roleName))
                return null;
            // Role names are matched case-sensitively and the first match wins; null is returned
            // when none matches.
            foreach (var role in control.Roles)
            {
                if (role.Name == roleName)
                {
                    return role;
                }
            }

            return null;
        }
        /// <summary>
        /// Gets the specified user, Returns null if there is no matched user.
        /// </summary>
        /// <param name="control">The access control.</param>
        /// <param name="userName">The full user name, include the dominName.</param>      
        /// <returns></returns>
        private static User GetUser(this AccessControl control, string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return null;
            foreach (var user in control.Users)
            {
                if (string.Equals(userName, user.Domain + @"\" + user.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return user;
                }
            }
            return null;
        }

        /// <summary>
        /// True only for an entry matched directly by domain and name; group membership is not
        /// considered here.
        /// </summary>
        public static bool CheckUser(this AccessControl control, string userName)
        {
            User user = control.GetUser(userName);
            return user != null;
        }

        /// <summary>
        /// Returns true as soon as LDAPUtility yields one group containing the user. Unlike the
        /// privilege checks, it is not limited by process name.
        /// </summary>
        public static bool CheckUserGroupMembership(this AccessControl control, string userName)
        {
            foreach (var group in LDAPUtility.ContainMember(control.Users, userName))
            {
                return true;
            }
            return false;
        }
        #endregion
    }
    /// <summary>
    /// Decribe the result of the checking function.
    /// </summary>
    public class CheckPrivilegeResult
    {
        /// <summary>
        /// If true, either the current action has been denied or the privilege list was requested.
        /// In both cases the detail message will be described in the Detail property.
        /// </summary>
        public bool DeniedOrPrivilegeList { get; set; }
        /// <summary>
        /// The message detail.
        /// </summary>
        public string Detail { get; set; }
        /// <summary>
        /// Returns a CheckPrivilegeResult has denied status.
        /// </summary>
        /// <returns></returns>
        public static CheckPrivilegeResult NotAuthorized(string action, string CID)
        {
            // Detail becomes JSON such as {"text":"Not
            // Authorized.","Action":"IssueDocuments","CID":"..."}.
            return new CheckPrivilegeResult()
            {
                DeniedOrPrivilegeList = true,
                Detail = Newtonsoft.Json.JsonConvert.SerializeObject(new { text = "Not Authorized.", Action = action, CID = CID })
            };
        }
    }

    /// <summary>
    /// Access control module.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("AccessControl")]
    public class AccessControl
    {
        /// <summary>
        /// Collection of privilege category
        /// </summary>
        public List<PrivilegeCategory> Privileges { get; set; }
        /// <summary>
        /// Collection of Role
        /// </summary>
        public List<Role> Roles { get; set; }
        /// <summary>
        /// Collection of User
        /// </summary>
        public List<User> Users { get; set; }
        /// <summary>
        /// Collection of Discipline
        /// </summary>
        public List<Discipline> Disciplines { get; set; }
        /// <summary>
        /// Collection of SchemaDiscipline
        /// </summary>
        public List<SchemaDiscipline> SchemaDisciplines { get; set; }
    }

    /// <summary>
    /// In AccessControl, list properties without XmlElement are read as wrapper elements holding
    /// items named by these XmlType names, for example a Roles element holding Role elements.
    /// </summary>
    [System.Xml.Serialization.XmlType("PrivilegeCategory")]
    public class PrivilegeCategory
    {
        [System.Xml.Serialization.XmlAttribute("Name")]
        public string Name { get; set; }
        /// <summary>
        /// XmlElement on a list makes the items repeat directly under the parent with no wrapper,
        /// for example Privilege elements inside PrivilegeCategory.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Privilege")]
        public List<Privilege> Privilege { get; set; }
    }
    [System.Xml.Serialization.XmlType("Privilege")]
    public class Privilege
    {
        [System.Xml.Serialization.XmlAttribute("Name")]
        public string Name { get; set; }
        [System.Xml.Serialization.XmlAttribute("Description")]
        public string Description { get; set; }
    }
    [System.Xml.Serialization.XmlType("Role")]
    public class Role
    {
        [System.Xml.Serialization.XmlAttribute("Name")]
        public string Name { get; set; }
        [System.Xml.Serialization.XmlAttribute("Description")]
        public string Description { get; set; }
        [System.Xml.Serialization.XmlElement("PrivilegeRight")]
        public List<PrivilegeRight> PrivilegeRight { get; set; }
    }
    [System.Xml.Serialization.XmlType("PrivilegeRight")]
    public class PrivilegeRight
    {
        [System.Xml.Serialization.XmlAttribute("Name")]
        public string Name { get; set; }
        [System.Xml.Serialization.XmlAttribute("Granted")]
        public string Granted { get; set; }

        /// <summary>
        /// Equality and hash use only Name, so two rights with the same name but different Granted
        /// values count as one in Union. Two rights with null names are equal and share the empty
        /// string's hash.
        /// </summary>
        public override bool Equals(object obj)
        {
            var p = obj as PrivilegeRight;

            if (null == p) return false;

            return p.Name == this.Name;
        }

        public override int GetHashCode()
        {
            var name = Name ?? string.Empty;

            return name.GetHashCode();
        }
    }
    [System.Xml.Serialization.XmlType("User")]
    public class User
    {
        [System.Xml.Serialization.XmlAttribute("Name")]
        public string Name { get; set; }
        [System.Xml.Serialization.XmlAttribute("Domain")]
        public string Domain { get; set; }

        [System.Xml.Serialization.XmlAttribute("DisplayName")]
        public string DisplayName { get; set; }
        /// <summary>
        /// XmlSerializer accepts only "true", "false", "1" or "0" for this attribute; any other
        /// text fails the whole deserialization.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("IsGroup")]
        public bool IsGroup { get; set; }
        /// <summary>
        /// Each repeated RoleName element adds one name; GetRole matches these names against
        /// Role.Name.
        /// </summary>
        [System.Xml.Serialization.XmlElement("RoleName")]
        public List<string> RoleName { get; set; }
    }
    [System.Xml.Serialization.XmlType("Discipline")]
    public class Discipline
    {
        [System.Xml.Serialization.XmlAttribute("Name")]
        public string Name { get; set; }
        [System.Xml.Serialization.XmlAttribute("Description")]
        public string Description { get; set; }
        [System.Xml.Serialization.XmlElement("RoleName")]
        public List<string> RoleName { get; set; }
    }

    [System.Xml.Serialization.XmlType("SchemaDiscipline")]
    public class SchemaDiscipline
    {
        [System.Xml.Serialization.XmlAttribute("Name")]
        public string Name { get; set; }
    }
}
