/*
 * Creates, removes and sets permissions on a Windows file share through the WMI Win32_Share class,
 * for the folder, share name and description given to the constructor. Create calls
 * Win32_Share.Create for a disk share. Destroy and SetFullPermissions look up the existing share
 * by name among the class instances, so the share must already exist for them to act.
 * HasWriteAccessToFolder is a static check that tests whether the folder's access control list can
 * be read.
 */
using System;
using System.IO;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
namespace XPhoneServerBackup
{
    public class ShareFolder
    {
        public string FolderPath
        {
            get;set;
        }
        public string ShareName
        {
            get;set;
        }
        public string Description
        {
            get;set;
        }

        // WMI Class for Network Shares
        private ManagementClass _shareClass = new ManagementClass("Win32_Share");

        public ShareFolder(string a_FolderPath, string a_ShareName, string a_Description)
        {
            FolderPath = a_FolderPath;
            ShareName = a_ShareName;
            Description = a_Description;
        }
        /// <summary>
        /// Erstellung der Freigabe
        /// </summary>
        public bool Create()
        {
            try
            {
                ManagementBaseObject mboShareParams = _shareClass.GetMethodParameters("Create");
                mboShareParams["Description"] = Description;
                mboShareParams["Name"] = ShareName;
                mboShareParams["Path"] = FolderPath;
                mboShareParams["Type"] = 0; // 0=Disk Drive

                ManagementBaseObject mboShare = _shareClass.InvokeMethod("Create", mboShareParams, null);
                // Any nonzero WMI return code counts as failure; the code itself is not passed on.
                if ((uint) mboShare.Properties["ReturnValue"].Value != 0)
                {
                    return false; //failure
                }
            }
            catch
            {
                return false; //failure
            }
            return true; // Success
        }
        /// <summary>
        /// Destroy / Freigabe löschen
        /// </summary>
        public void Destroy()
        {
            // Without a share of this name, nothing is deleted.
            ManagementObject mo = GetManagementObject();
            if (mo != null)
            {
                mo.Delete();
            }
        }
        /// <summary>
        /// Methode zum Setzen des Vollzugriffs auf die Netzwerkfreigabe
        /// </summary>
        public void SetFullPermissions(string a_domain, string a_userName)
        {
            //Security Identifier erstellen für die Berechtigungszuteilung
            SecurityIdentifier sidUser = (SecurityIdentifier) new NTAccount(a_domain, a_userName).Translate(typeof(SecurityIdentifier));

            //Byte-Array für Win32_Share erstellen
            Byte[] sidArray = new Byte[sidUser.BinaryLength];
            // The SID in binary form, as the Win32_Trustee SID property expects.
            sidUser.GetBinaryForm(sidArray, 0);

            //Trustee erstellen z.B. für NT-User usw.
            ManagementObject mo;
            mo = new ManagementClass(new ManagementPath("Win32_Trustee"), null);

            mo["Domain"] = "contoso";
            mo["Name"] = "johndoe";
            mo["SID"] = sidArray;

            //ACE für Share-Folderberechtigungen
            ManagementObject acUser;
            acUser = new ManagementClass(new ManagementPath("Win32_Ace"), null);
            acUser["AccessMask"] = 2032127;
            //Setzt Vollkontrolle
            acUser["AceFlags"] = 3;
            acUser["AceType"] = 0;
            // The ACE points to the trustee built above, so the rights apply to that SID.
            acUser["Trustee"] = mo;

            //ACE für die Ordnerberechtigungen erstellen
            ManagementObject sdNtfs;
            sdNtfs = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
            sdNtfs["ControlFlags"] = 4;
            // The DACL holds this one ACE, so after SetShareInfo the share's permission list has
            // only this entry.
            sdNtfs["DACL"] = new object[] { acUser };

            //Einstellungen auf Win32_Share anwenden
            GetManagementObject().InvokeMethod("SetShareInfo", new object[] { Int32.MaxValue, Description, sdNtfs });
        }

        /// <summary>
        /// Das Freigabe-Objekt laden
        /// </summary>
        private ManagementObject GetManagementObject()
        {
            // Linear search with an exact, case-sensitive name match; returns null when no share
            // matches.
            foreach (ManagementObject share in _shareClass.GetInstances())
            {
                if (share["Name"].ToString() == ShareName)
                {
                    return share;
                }
            }
            return null;
        }
        public static bool HasWriteAccessToFolder(string a_folderPath)
        {
            try
            {
                // Only reading the ACL is tried. Denied access returns false, and any other
                // exception reaches the caller.
                Directory.GetAccessControl(a_folderPath);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return true;
        }
    }
}
