/*
 * Declares the storage contract for membership credentials: Load returns the saved value or null,
 * and Save stores one.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using OaPlatform.Core;

namespace OaPlatform.Desktop;

public interface IMembershipStorage
{
    MembershipCredentials? Load();

    void Save(MembershipCredentials value);
}
