/*
 * Tests the default data source provider against the static ServerManager.Users table. It covers
 * loading active users from a SQLite file built with the shipped T_ORG_USER.sql schema, following
 * a changed user code, removing users, and refusing incomplete updates. The constructor turns on
 * case-insensitive user codes and empties the table, so the tests expect lower-case keys such as
 * "alice" for the code "Alice". LiteDB.ConnectionString is also static, and only the startup test
 * sets it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;
using VALRELIO.Services.GSqlWraper;
using VALRELIO.Services.Identification.IdException;
using VALRELIO.Services.Identification.Server.Manager;
using VALRELIO.Services.Identification.Server.Provider.DataSource;
using VALRELIO.Services.Identification.User;
using Xunit;

public class DataSourceTests
{
    readonly DefaultDataSourceProvider _provider = new DefaultDataSourceProvider();

    public DataSourceTests()
    {
        ServerManager.Config.UserCodeCaseInsensitive = true;
        ServerManager.Users.Clear();
    }

    [Fact]
    public void StartupLoadsActiveUsersFromTheShippedSchema()
    {
        // A fresh file name per run keeps this test from finding rows left by an earlier run.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        LiteDB.ConnectionString = "Data Source=" + file;
        using (var connection = new SqliteConnection(LiteDB.ConnectionString))
        using (var command = connection.CreateCommand())
        {
            connection.Open();
            // Only Alice has 0 in both last columns, bob has 1 in the first and carol 1 in the
            // second. The test expects only Alice to load, so a nonzero value in either column
            // keeps a user out. Her fifth column, 'md5', is expected as the F_PWD_MD5 detail.
            command.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataSource", "T_ORG_USER.sql"))
                + "INSERT INTO T_ORG_USER VALUES ('1', 'Alice', 'Alice A', 'secret', 'md5', 'sha1', 0, 0);"
                + "INSERT INTO T_ORG_USER VALUES ('2', 'bob', 'Bob', 'x', 'x', 'x', 1, 0);"
                + "INSERT INTO T_ORG_USER VALUES ('3', 'carol', 'Carol', 'x', 'x', 'x', 0, 1);";
            command.ExecuteNonQuery();
        }
        // The finally deletes the file even if startup throws. The setup connection is already
        // disposed by the end of the using block.
        try
        {
            _provider.ProcessServerStartup(ServerManager.Users);
        }
        finally
        {
            File.Delete(file);
        }

        // Exactly one key, lower-cased, while UserCode keeps the stored case "Alice".
        Assert.Equal(new[] { "alice" }, ServerManager.Users.Keys);
        var alice = (IUserData)ServerManager.Users["alice"];
        Assert.Equal("1", alice.UserID);
        Assert.Equal("Alice", alice.UserCode);
        Assert.Equal("md5", alice.UserDetails["F_PWD_MD5"]);
    }

    [Fact]
    public void UpdateFollowsAChangedUserCodeAndRemoveDropsTheUser()
    {
        var old = new UserData { UserID = "1", UserCode = "Alice", UserName = "Alice" };
        old.UserDetails["F_PWD_MD5"] = "old";
        _provider.ProcessAddUser(ServerManager.Users, old);

        // OldUserCode names the entry to move. The test expects the same object under "alice2",
        // updated in place rather than replaced.
        var changed = new UserData { UserID = "1", UserCode = "Alice2", UserName = "Alice Two", OldUserCode = "Alice" };
        // The lower-case detail key is expected to update the stored "F_PWD_MD5". "F_OTHER", which
        // the stored user lacks, is expected not to be added.
        changed.UserDetails["f_pwd_md5"] = "new";
        changed.UserDetails["F_OTHER"] = "ignored";
        _provider.ProcessUpdateUser(ServerManager.Users, changed);

        Assert.False(ServerManager.Users.Contains("alice"));
        Assert.Same(old, ServerManager.Users["alice2"]);
        Assert.Equal("Alice Two", old.UserName);
        Assert.Equal("new", old.UserDetails["F_PWD_MD5"]);
        Assert.False(old.UserDetails.ContainsKey("F_OTHER"));

        // The upper-case code is expected to remove the "alice2" entry.
        _provider.ProcessRemoveUserList(ServerManager.Users, new List<string> { "ALICE2" });
        Assert.Empty(ServerManager.Users);
    }

    [Fact]
    public void UpdateRefusesAUserWithoutCodeNameOrID()
    {
        // Each case lacks one of UserCode, UserName and UserID in turn, and each must throw
        // IdServerException.
        Assert.Throws<IdServerException>(() => _provider.ProcessUpdateUser(ServerManager.Users, new UserData { UserID = "1", UserName = "A" }));
        Assert.Throws<IdServerException>(() => _provider.ProcessUpdateUser(ServerManager.Users, new UserData { UserID = "1", UserCode = "a" }));
        Assert.Throws<IdServerException>(() => _provider.ProcessUpdateUser(ServerManager.Users, new UserData { UserCode = "a", UserName = "A" }));
    }
}
