/*
 * Maintains the server's in-memory user table, a Hashtable keyed by user code.
 * ProcessServerStartup fills it from T_ORG_USER, and the add, remove and update methods keep it in
 * step afterwards. Every key goes through the same case rule, lower-cased when
 * UserCodeCaseInsensitive is on, so any lookup must apply that rule too. Adds replace an existing
 * entry for the same key, while updates edit the stored user object in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Data;

using VALRELIO.Services.GSqlWraper;
using VALRELIO.Services.Identification.User;
using VALRELIO.Services.Identification.IdException;
using VALRELIO.Services.Identification.Server.Manager;

namespace VALRELIO.Services.Identification.Server.Provider.DataSource
{
    public class DefaultDataSourceProvider : IDataSourceProvider
    {
        private bool? _userCodeCaseInsensitive = null;
        public bool UserCodeCaseInsensitive
        {
            get
            {
                // The nullable field takes precedence when it holds a value; otherwise the
                // server-wide configuration decides.
                if (_userCodeCaseInsensitive != null)
                {
                    return _userCodeCaseInsensitive.Value;
                }
                else
                {
                    return ServerManager.Config.UserCodeCaseInsensitive;
                }
            }
        }

        private string _getHashTableKey(IUserData user)
        {
            // ToLower uses the current culture. With case-insensitivity on, the codes "Admin" and
            // "ADMIN" both map to the key "admin".
            return this.UserCodeCaseInsensitive ? user.UserCode.ToLower() : user.UserCode;
        }

        public void ProcessAddUserList(Hashtable userTable, List<IUserData> userList)
        {
            userList.ForEach(user =>
            {
                string userKey = _getHashTableKey(user);
                // Hashtable.Add throws on an existing key, so the old entry is removed first.
                // Within one list, a later user with the same key replaces an earlier one.
                if (userTable.Contains(userKey))
                {
                    userTable.Remove(userKey);
                }
                userTable.Add(userKey, user);
            });
        }

        public void ProcessAddUser(Hashtable userTable, IUserData user)
        {
            string userKey = _getHashTableKey(user);
            if (userTable.Contains(userKey))
            {
                userTable.Remove(userKey);
            }
            userTable.Add(userKey, user);
        }

        public void ProcessRemoveUserList(Hashtable userTable, List<string> userCodeList)
        {
            userCodeList.ForEach(userCode =>
            {
                // Applies the same lower-casing as _getHashTableKey by hand, because this method
                // receives bare codes rather than user objects. Unknown codes are ignored.
                string userKey = this.UserCodeCaseInsensitive ? userCode.ToLower() : userCode;
                if (userTable.Contains(userKey))
                {
                    userTable.Remove(userKey);
                }
            });
        }

        public void ProcessUpdateUser(Hashtable userTable, IUserData user)
        {
            string oldUserCode = user.OldUserCode;
            // OldUserCode locates the stored entry when the code is being changed; when it is
            // empty, the code is taken as unchanged.
            if (string.IsNullOrEmpty(oldUserCode))
            {
                oldUserCode = user.UserCode;
            }
            if (string.IsNullOrEmpty(user.UserCode))
            {
                throw new IdServerException("000005$IS_NOT_NULL", "VALRELIO.Services.Identification.Server.Provider.DataSource.DefaultDataSourceProvider.ProcessUpdateUser(),user.UserCode 不能为空");
            }
            if (string.IsNullOrEmpty(user.UserName))
            {
                throw new IdServerException("000005$IS_NOT_NULL", "VALRELIO.Services.Identification.Server.Provider.DataSource.DefaultDataSourceProvider.ProcessUpdateUser(),user.UserName 不能为空");
            }
            if (string.IsNullOrEmpty(user.UserID))
            {
                throw new IdServerException("000005$IS_NOT_NULL", "VALRELIO.Services.Identification.Server.Provider.DataSource.DefaultDataSourceProvider.ProcessUpdateUser(),user.UserID 不能为空");
            }

            string findKey = this.UserCodeCaseInsensitive ? oldUserCode.ToLower() : oldUserCode;
            string newKey = _getHashTableKey(user);
            // If no entry exists under the old key, the call does nothing and the passed user is
            // not added.
            if (userTable.Contains(findKey))
            {
                IUserData oldUser = (IUserData)userTable[findKey];
                oldUser.UserCode = user.UserCode;
                oldUser.UserName = user.UserName;
                foreach (KeyValuePair<string, string> kv in user.UserDetails)
                {
                    // Detail keys are upper-cased to match the column-name keys loaded at startup,
                    // and only keys already present are overwritten. New detail keys are dropped,
                    // and UserID is not copied.
                    string kvKey = kv.Key.ToUpper();
                    if (oldUser.UserDetails.ContainsKey(kvKey))
                    {
                        oldUser.UserDetails[kvKey] = kv.Value;
                    }
                }
                // When the code changes, the entry moves to the new key. The old key is removed
                // first, so if another user already holds the new key, Add throws
                // ArgumentException.
                if (findKey != newKey)
                {
                    //用户标识有修改的特殊处理，只只保证通过新的键值能找到对应用户
                    userTable.Remove(findKey);
                    userTable.Add(newKey, oldUser);
                }
                else
                {
                    userTable[newKey] = oldUser;
                }
            }
        }

        public void ProcessServerStartup(Hashtable userTable)
        {
            string strSql = "SELECT F_CODE,F_USER_ID, F_NAME,F_PASSWORD,F_PWD_MD5,F_PWD_SHA1 FROM T_ORG_USER WHERE F_STATE=0 and F_IS_MAP_USER =0";
            // Loads only rows where F_STATE and F_IS_MAP_USER are both 0, each mapped by
            // GetInfoByReader. A key already present, including a duplicate among the rows, is
            // replaced by the later row.
            List<UserData> userList = LiteDB.ExecuteAndGetInstanceList<UserData>(strSql, GetInfoByReader, null, null);
            userList.ForEach(user =>
            {
                string userKey = _getHashTableKey(user);
                if (userTable.ContainsKey(userKey))
                {
                    userTable.Remove(userKey);
                }
                userTable.Add(userKey, user);
            });
        }

        private void GetInfoByReader(IDataReader dr, UserData info)
        {
            info.UserID = dr["F_USER_ID"].ToString();
            info.UserCode = dr["F_CODE"].ToString();
            info.UserName = dr["F_NAME"].ToString();
            // Password columns are stored under their upper-case column names, which
            // ProcessUpdateUser relies on when matching detail keys.
            info.UserDetails.Add("F_PASSWORD", dr["F_PASSWORD"].ToString());
            info.UserDetails.Add("F_PWD_MD5", dr["F_PWD_MD5"].ToString());
            info.UserDetails.Add("F_PWD_SHA1", dr["F_PWD_SHA1"].ToString());
            info.DataSourceType = "VALRELIO";
        }
    }
}
