/*
 * Checks LicenseKey on its own. A key made by LicensekeyGenerate and passed back through decrypt
 * into License.FromXML must return the organization id, name, user count, expiry and product names
 * it was built from. An empty string is refused, with a different exception from Encrypt than from
 * decrypt.
 */
using System;
using EditableGridSettings;
using Microsoft.Xrm.Sdk;
using Xunit;

public class LicenseKeyTests
{
    [Fact]
    public void KeyReadsBackWhatWentIn()
    {
        var licenseKey = new LicenseKey();
        Guid organizationId = Guid.NewGuid();
        DateTime expiry = new DateTime(2020, 3, 31);

        var license = new License { FromXML = licenseKey.decrypt(licenseKey.LicensekeyGenerate(organizationId, "fabrikam", 25, expiry, "PurchaseOrder,SalesOrder")) };

        Assert.Equal(organizationId, license.OrgGuid);
        Assert.Equal("fabrikam", license.OrgName);
        Assert.Equal(25, license.NoOfUsers);
        Assert.Equal(expiry, license.ExpiryDate);
        Assert.Equal("PurchaseOrder,SalesOrder", license.RelProdNames);
    }

    [Fact]
    public void EmptyStringIsRefused()
    {
        var licenseKey = new LicenseKey();
        Assert.Throws<InvalidPluginExecutionException>(() => licenseKey.Encrypt(""));
        Assert.Throws<ArgumentNullException>(() => licenseKey.decrypt(""));
    }
}
