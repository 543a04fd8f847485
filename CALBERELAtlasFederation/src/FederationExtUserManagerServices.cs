/*
 * Finds the id of a federated external user for a SIP From header or a URI, creating the user when
 * none exists yet. Both overloads loop until they hold a non-empty id. Each pass asks
 * FederationExtUserManager whether a user with that address exists, which fills the id by ref, and
 * otherwise creates one. An ATUserExceptionUserExists from creation is swallowed, so the next pass
 * looks the user up again. Any other exception is logged and leaves the loop, returning the id
 * held so far, which may still be empty.
 */
using System;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Util;

using ClientConfigSrvExport = CALBEREL.Atlas.ClientConfig.Server.ExportEntities;

using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation
{
  internal static class FederationExtUserManagerServices
  {
    public static ATGuid FedExtUserGetOrCreate(SIPFromHeader a_header)
    {
      ATGuid guidFedExtUserId = ATGuid.Empty;

      // A null header returns ATGuid.Empty without calling the user manager.
      if (a_header == null)
      {
        return guidFedExtUserId;
      }

      try
      {
        // Lookup and creation both use the address of record built from the From URI.
        string sUserAor = a_header.FromURI.ToAOR();

        while (guidFedExtUserId.IsEmptyGuid)
        {
          try
          {
            if (FederationManagerServices.FederationExtUserManager.IsFedExtUserCreated(sUserAor, ref guidFedExtUserId) == false)
            {
              // Check if first- and/or lastname provided
              string sFirstName = string.Empty;
              string sLastName = string.Empty;

              if (string.IsNullOrEmpty(a_header.FromName) == false)
              {
                // The display name is split on spaces with empty entries dropped. "Ann Lee Smith"
                // gives first name "Ann" and last name "Lee", and the third part is ignored. A
                // single word leaves the last name empty.
                string[] fromNameParts = a_header.FromName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fromNameParts.Length > 0)
                {
                  sFirstName = fromNameParts[0];
                  if (fromNameParts.Length > 1)
                  {
                    sLastName = fromNameParts[1];
                  }
                }
              }

              // If another caller creates the same user first, creation throws the user-exists
              // exception caught below, and the loop retries the lookup.
              guidFedExtUserId = FederationManagerServices.FederationExtUserManager.FedExtUserCreate(sFirstName, sLastName, sUserAor);
            }
          }
          catch (User.ATUserExceptionUserExists)
          {
          }
        }
      }
      catch (Exception exc)
      {
        Log.Common.ERROR(() => string.Format("FedExtUserGetOrCreate failed for: {0}({1})\r\nException {2}", a_header.FromName, a_header.FromURI.ToString(), exc));
      }

      return guidFedExtUserId;
    }

    public static ATGuid FedExtUserGetOrCreate(ATUri a_userUri, string a_firstName, string a_lastName)
    {
      ATGuid guidFedExtUserId = ATGuid.Empty;

      // A null or empty URI returns ATGuid.Empty. Unlike the header overload, the names are passed
      // on as given.
      if(ATUri.IsUriNullOrEmpty(a_userUri))
      {
        return guidFedExtUserId;
      }

      try
      {
        while (guidFedExtUserId.IsEmptyGuid)
        {
          try
          {
            if (FederationManagerServices.FederationExtUserManager.IsFedExtUserCreated(a_userUri.Value, ref guidFedExtUserId) == false)
            {
              guidFedExtUserId = FederationManagerServices.FederationExtUserManager.FedExtUserCreate(a_firstName, a_lastName, a_userUri.Value);
            }
          }
          catch (User.ATUserExceptionUserExists)
          {
          }
        }
      }
      catch (Exception exc)
      {
        Log.Common.ERROR(() => string.Format("FedExtUserGetOrCreate failed for: {0}\r\nException {1}", a_userUri.Value, exc));
      }

      return guidFedExtUserId;
    }
  }
}
