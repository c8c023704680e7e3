/*
 * Post-processes RetrieveMultiple results to judge a stored license record, or to obtain one when
 * none exists. When the first returned row is a lantebex_licensing record and the query filters
 * first on lantebex_name, Execute counts chargeable users with getUserCount. It then checks the
 * stored key by one of three schemes, chosen by key length, and writes lantebex_isvalid, and
 * sometimes lantebex_expirydate, into the returned row. When the result set is empty, it posts the
 * first lantebex_licensesettings record's details through CreateTrailLicense, stores the reply
 * with CreateLicenseRecord and appends that record to the results. The licensingServer field is
 * the base address for both remote calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Linq;
using EditableGridSettings;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;

/// <summary>
/// Registered as a plugin: the platform builds it with one of the two constructors and then calls
/// Execute for each intercepted message.
/// </summary>
public class EditableGridSetting : IPlugin
{
    /// <summary>
    /// Base address of the licensing web service used by CreateTrailLicense and GetLicense; being
    /// readonly, only a constructor can replace it.
    /// </summary>
    private readonly string licensingServer = "https://productlicensing.example";

    public EditableGridSetting()
    {
    }

    /// <summary>
    /// A non-empty unsecure configuration string replaces the licensing server address;
    /// secureConfig is accepted but never read.
    /// </summary>
    public EditableGridSetting(string unsecureConfig, string secureConfig)
    {
        if (!string.IsNullOrEmpty(unsecureConfig))
            licensingServer = unsecureConfig;
    }

    /// <summary>
    /// Works on the results the retrieve has already produced, editing the EntityCollection in
    /// OutputParameters in place, so the caller receives the edited or added rows.
    /// </summary>
    public void Execute(IServiceProvider serviceProvider)
    {
        IPluginExecutionContext context = (IPluginExecutionContext)
          serviceProvider.GetService(typeof(IPluginExecutionContext));
        IOrganizationServiceFactory serviceFactory =
          (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
        // The service acts as the user who triggered the message, so the user query and record
        // writes below run under that user's identity.
        IOrganizationService orgservice = serviceFactory.CreateOrganizationService(context.UserId);

        // Any message other than RetrieveMultiple, or one without an EntityCollection result, is
        // left untouched.
        if (!(context.OutputParameters.Contains("BusinessEntityCollection")
            && context.OutputParameters["BusinessEntityCollection"] is EntityCollection
            && context.MessageName.ToLower() == "retrievemultiple"))
        {
            return;
        }

        string entityname = string.Empty;
        string messageName = string.Empty;
        foreach (var item in context.InputParameters)
        {
            entityname = item.Key;
        }

        RetrieveVersionRequest request = new RetrieveVersionRequest();
        RetrieveVersionResponse response = (RetrieveVersionResponse)orgservice.Execute(request);
        int ver = 7;
        int.TryParse(response.Version.Split('.')[0], out ver);

        EntityCollection entCol = context.OutputParameters["BusinessEntityCollection"] as EntityCollection;
        if (entCol.Entities.Count > 0)
        {
            // Only the first row is examined; any later rows pass through unchanged.
            Entity ent1 = entCol[0];
            if (ent1.LogicalName == "lantebex_licensing")
            {
                #region read only
                // Queries arrive either as QueryExpression or as FetchXML; FetchXML is converted
                // by the server so that a single path can inspect the criteria.
                if (context.InputParameters.Contains("Query"))
                {
                    QueryExpression qe = context.InputParameters["Query"] as QueryExpression;
                    if (qe == null)
                    {
                        FetchExpression fe = context.InputParameters["Query"] as FetchExpression;

                        //get QueryExpression from FetchXML
                        FetchXmlToQueryExpressionRequest fetchXMLToQRequest = new FetchXmlToQueryExpressionRequest() { FetchXml = fe.Query };
                        FetchXmlToQueryExpressionResponse fetchXMLToQResponse = (FetchXmlToQueryExpressionResponse)orgservice.Execute(fetchXMLToQRequest);
                        qe = fetchXMLToQResponse.Query;
                    }
                    if (qe.Criteria != null && qe.Criteria.Conditions.Count > 0)
                    {
                        ConditionExpression con = qe.Criteria.Conditions[0];
                        // Acts only when the first top-level condition tests lantebex_name; any
                        // other filter leaves the row as retrieved.
                        if (con.AttributeName == "lantebex_name")
                        {
                            // Any sort order on the query switches on encoding the outcome into
                            // the returned lantebex_name text further down.
                            bool isSorting = false;
                            if (qe.Orders.Count > 0)
                                isSorting = true;
                            string orgName = context.OrganizationName;
                            // Chargeable user count, compared below with the seat count stored in
                            // the record or in the license.
                            int userCount = getUserCount(orgservice);

                            // Without a non-empty key and a users value, the row is returned as
                            // retrieved, with no lantebex_isvalid column added.
                            if (ent1["lantebex_licensekey"] != null && ent1["lantebex_licensekey"].ToString() != string.Empty && ent1["lantebex_licensedusers"] != null)
                            {
                                string expString = "";

                                // Convert.ToInt32 throws if the stored users value is not integer
                                // text.
                                int licensedUsers = Convert.ToInt32(ent1["lantebex_licensedusers"].ToString());
                                // The name checked against the key is the organization name
                                // followed by the record's lantebex_name, lower-cased at each use;
                                // for example "org1" and "Grid" give "org1grid".
                                orgName += ent1["lantebex_name"].ToString();
                                string LicenseKey = ent1["lantebex_licensekey"].ToString();
                                // Key length picks the scheme: up to 20 characters, the shifted
                                // serial compared with SerialKeyGenerator; 21 to 100, the hex
                                // serial read by validateSerial; over 100, the XML license read
                                // through LicenseKey.decrypt.
                                if (LicenseKey.Length <= 100)
                                {

                                    // Makes sure the column exists, so the ToString on it further
                                    // down cannot fail when no scheme sets a value.
                                    if (!ent1.Attributes.Contains("lantebex_isvalid"))
                                    {
                                        ent1.Attributes.Add("lantebex_isvalid", false);
                                    }
                                    // With enough licensed seats, both short schemes are tried.
                                    // With fewer seats than users, validateSerial alone decides,
                                    // whatever the key length, and only its expiry and name tests
                                    // count.
                                    if (licensedUsers >= userCount)
                                    {
                                        bool is_valid = false;

                                        if (LicenseKey.Length <= 20)
                                        {
                                            string licDecrypted = Decrypt(LicenseKey);
                                            // A short key is valid when shifting each character
                                            // down by 19 gives exactly the generated serial; for
                                            // the lower-cased name "ab" and 10 seats that serial
                                            // is "000-235-00F3".
                                            if (licDecrypted == SerialKeyGenerator(orgName.ToLower(), licensedUsers.ToString()))
                                            {
                                                expString = "full,full";
                                                is_valid = true;
                                            }
                                        }
                                        else
                                        {
                                            // The decoded expiry is copied into the returned row
                                            // and into the trailing status text; the validity flag
                                            // becomes the row's lantebex_isvalid.
                                            var returnList = validateSerial(LicenseKey, orgName.ToLower(), true);

                                            if (returnList != null)
                                            {
                                                ent1.Attributes["lantebex_expirydate"] = returnList.ElementAt(0).Item1;
                                                expString = "trial," + returnList.ElementAt(0).Item1;
                                                is_valid = returnList.ElementAt(0).Item2;
                                            }

                                        }

                                        if (is_valid)
                                        {
                                            ent1.Attributes["lantebex_isvalid"] = true;
                                        }
                                        else
                                        {
                                            ent1.Attributes["lantebex_isvalid"] = false;
                                        }
                                    }


                                    else
                                    {
                                        var returnList = validateSerial(LicenseKey, orgName.ToLower(), true);

                                        if (returnList != null)
                                        {
                                            ent1.Attributes["lantebex_expirydate"] = returnList.ElementAt(0).Item1;
                                            expString = "trial," + returnList.ElementAt(0).Item1;
                                            ent1.Attributes["lantebex_isvalid"] = returnList.ElementAt(0).Item2;
                                        }

                                    }

                                    if (entCol.Entities[0].Attributes.Contains("lantebex_name") && isSorting)
                                    {
                                        // Appends text such as
                                        // ";lantebex_isvalid:true;lantebex_expirydate:full,full",
                                        // or "trial," followed by the decoded expiry, or nothing
                                        // after the last colon when no scheme set expString.
                                        entCol.Entities[0].Attributes["lantebex_name"] = entCol.Entities[0].Attributes["lantebex_name"] + ";lantebex_isvalid:" + ent1.Attributes["lantebex_isvalid"].ToString().ToLower() + ";lantebex_expirydate:" + expString;
                                    }
                                }
                                else
                                {
                                    LicenseKey license = new LicenseKey();
                                    string decryptString = license.decrypt(LicenseKey);

                                    // The decrypted text must be XML with a LANTEBEXLicense root
                                    // holding OrgGuid, ExpiryDate and NoOfUsers elements;
                                    // DateTime.Parse below throws if ExpiryDate is not a date.
                                    XDocument doc = XDocument.Parse(decryptString);

                                    string orgGuid = doc.Element("LANTEBEXLicense").Element("OrgGuid").Value.ToString();
                                    string expiryDate = doc.Element("LANTEBEXLicense").Element("ExpiryDate").Value.ToString();
                                    int noofUsers = 0;
                                    // Unreadable text leaves 0, and a NoOfUsers of 0 skips the
                                    // seat check below.
                                    int.TryParse(doc.Element("LANTEBEXLicense").Element("NoOfUsers").Value.ToString(), out noofUsers);
                                    DateTime expDate = DateTime.Parse(expiryDate);
                                    // Starts from valid and lets each later test only clear the
                                    // flag, apart from the server check that can set it again.
                                    if (entCol.Entities[0].Contains("lantebex_isvalid"))
                                    {
                                        entCol.Entities[0].Attributes["lantebex_isvalid"] = true;
                                    }
                                    else
                                    {
                                        entCol.Entities[0].Attributes.Add("lantebex_isvalid", true);
                                    }
                                    // An expired license is invalid and the server is not
                                    // consulted.
                                    if (expDate < DateTime.Now)
                                    {
                                        entCol.Entities[0].Attributes["lantebex_isvalid"] = false;
                                    }
                                    else if (noofUsers < userCount && noofUsers != 0)
                                    {
                                        // Too few seats: marked invalid first, after which the
                                        // server's current license may restore validity.
                                        entCol.Entities[0].Attributes["lantebex_isvalid"] = false;
                                        //get license from server
                                        var license1 = GetLicense(context.OrganizationName, context.OrganizationId.ToString(), ent1["lantebex_name"].ToString());

                                        if (license1 != null)
                                        {

                                            // Without a lantebex_noofusers entry in the server
                                            // reply, the row stays invalid.
                                            var noOfUsersAttribute = license1.Attributes.Where(noUsersAttribute => noUsersAttribute.Key == "lantebex_noofusers").FirstOrDefault();

                                            if (noOfUsersAttribute != null)
                                            {
                                                var expiryAttribute1 = license1.Attributes.Where(expiryAttribute => expiryAttribute.Key == "lantebex_expirydate").FirstOrDefault();

                                                if (expiryAttribute1 != null)
                                                {
                                                    // A server expiry replaces the local one, and this
                                                    // date is also the one written into the sorted-name
                                                    // text.
                                                    expDate = ConvertToNallableDate(expiryAttribute1.Value).Value;
                                                }

                                                // Valid again only when the server grants enough
                                                // seats and its expiry has not passed.
                                                if (Convert.ToInt32(noOfUsersAttribute.Value) >= userCount)
                                                {

                                                    bool isLicensed = false;

                                                    if (expDate < DateTime.Now)
                                                    {
                                                        entCol.Entities[0].Attributes["lantebex_isvalid"] = false;
                                                    }
                                                    else
                                                    {
                                                        // The stored key and license type are then
                                                        // overwritten from the server reply, so the next
                                                        // read decrypts the new key.
                                                        entCol.Entities[0].Attributes["lantebex_isvalid"] = true;
                                                        //call function to update
                                                        UpdateLicenseRecord(entCol.Entities[0], orgservice, license1);
                                                    }
                                                }
                                                else
                                                    entCol.Entities[0].Attributes["lantebex_isvalid"] = false;
                                            }
                                        }
                                    }

                                    // The license must belong to this organization: a GUID
                                    // mismatch, compared case-insensitively, overrides every
                                    // earlier outcome.
                                    if (context.OrganizationId.ToString().ToLower() != orgGuid.ToString().ToLower())
                                    {
                                        entCol.Entities[0].Attributes["lantebex_isvalid"] = false;
                                    }

                                    if (entCol.Entities[0].Attributes.Contains("lantebex_name") && isSorting)
                                    {
                                        // In this scheme the expiry part always starts with
                                        // "full," followed by the lower-cased expiry date text.
                                        entCol.Entities[0].Attributes["lantebex_name"] = entCol.Entities[0].Attributes["lantebex_name"] + ";lantebex_isvalid:" + entCol.Entities[0].Attributes["lantebex_isvalid"].ToString().ToLower() + ";lantebex_expirydate:full," + expDate.ToString().ToLower();
                                    }

                                }

                            }


                        }

                    }
                #endregion
                }

            }

        }
        else
        {
            #region trail new licening
            // Runs for any empty RetrieveMultiple whose query's first condition is on
            // lantebex_name, whatever entity was queried.
            if (context.InputParameters.Contains("Query"))
            {
                QueryExpression qe = context.InputParameters["Query"] as QueryExpression;
                if (qe == null)
                {
                    FetchExpression fe = context.InputParameters["Query"] as FetchExpression;

                    //get QueryExpression from FetchXML
                    FetchXmlToQueryExpressionRequest fetchXMLToQRequest = new FetchXmlToQueryExpressionRequest() { FetchXml = fe.Query };
                    FetchXmlToQueryExpressionResponse fetchXMLToQResponse = (FetchXmlToQueryExpressionResponse)orgservice.Execute(fetchXMLToQRequest);
                    qe = fetchXMLToQResponse.Query;
                }
                if (qe.Criteria != null && qe.Criteria.Conditions.Count > 0)
                {
                    ConditionExpression con = qe.Criteria.Conditions[0];
                    if (con.AttributeName == "lantebex_name")
                    {
                        // The product name is the condition's first value with every "%" removed,
                        // so a like pattern "%grid%" becomes "grid".
                        string productName = con.Values[0].ToString();
                        bool isSorting = false;
                        if (qe.Orders.Count > 0)
                            isSorting = true;

                        var qe1 = new QueryExpression();
                        qe1.EntityName = "lantebex_licensesettings";
                        qe1.ColumnSet = new ColumnSet("lantebex_email", "lantebex_city", "lantebex_country", "lantebex_firstname", "lantebex_lastname", "lantebex_phone", "lantebex_street1", "lantebex_street2"
                     , "lantebex_street3", "lantebex_state", "lantebex_postalcode", "lantebex_website", "lantebex_name", "lantebex_fax");

                        // Contact details for the request come from the first
                        // lantebex_licensesettings record; with none, nothing is created and the
                        // empty result stands.
                        var entCol1 = orgservice.RetrieveMultiple(qe1);
                        if (entCol1.Entities.Count > 0)
                        {

                            // The remote call returns null on an empty reply or a non-HTTP
                            // failure, and throws with the server's text on an HTTP error status.
                            var licensingEntity = CreateTrailLicense(entCol1.Entities[0], productName.Replace("%", string.Empty), context.OrganizationName, context.OrganizationId.ToString());

                            if (licensingEntity.Attributes != null && licensingEntity.LogicalName != null)
                            {
                                try
                                {
                                    // The record is created before it is added to the results; any
                                    // failure is rethrown as InvalidPluginExecutionException
                                    // carrying the original message.
                                    var createdEntity = CreateLicenseRecord(licensingEntity, orgservice, productName.Replace("%", string.Empty));

                                    // lantebex_isvalid exists only on the returned copy, because
                                    // Create has already run.
                                    createdEntity.Attributes.Add(new KeyValuePair<string, object>("lantebex_isvalid", true));
                                    if (createdEntity.Attributes.Contains("lantebex_name") && isSorting)
                                    {
                                        createdEntity.Attributes["lantebex_name"] = createdEntity.Attributes["lantebex_name"] + ";lantebex_isvalid:" + createdEntity.Attributes["lantebex_isvalid"].ToString();
                                    }

                                    // Adding the new row makes it the query's answer, so the
                                    // caller sees a license without a second retrieve.
                                    entCol.Entities.Add(createdEntity);

                                }
                                catch (Exception ex)
                                {
                                    throw new InvalidPluginExecutionException(ex.Message.ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
                                }

                            }
                            else
                            {
                                // Reached when the server reply carries no attributes or no
                                // logical name.
                                throw new InvalidPluginExecutionException("there is no product exist in that part");
                            }


                        }

                    }
                }
                #endregion
            }

        }





    }




    #region CreateLicenseRecord
    /// <summary>
    /// Builds and creates a lantebex_licensing record from a server reply, mapping four keys and
    /// ignoring all others; lantebex_name comes from the product name.
    /// </summary>
    public Entity CreateLicenseRecord(LicenseEntity licenseEntity, IOrganizationService orgService, string productName)
    {
        var seedEntity = new Entity { LogicalName = "lantebex_licensing" };
        seedEntity.Attributes.Add(new KeyValuePair<string, object>("lantebex_name", productName));
        foreach (var attribute in licenseEntity.Attributes)
        {

            if (attribute.Key == "lantebex_licensekey")
            {
                seedEntity.Attributes.Add(new KeyValuePair<string, object>("lantebex_licensekey", attribute.Value));
            }

            if (attribute.Key == "lantebex_expirydate")
            {
                // The stored expiry is one day after the converted server value; .Value throws
                // when the conversion returns null for an empty string.
                seedEntity.Attributes.Add(new KeyValuePair<string, object>("lantebex_expirydate", ConvertToNallableDate(attribute.Value.ToString()).Value.AddDays(1)));
            }
            if (attribute.Key == "lantebex_noofusers")
            {
                // The reply's lantebex_noofusers becomes the record's lantebex_licensedusers seat
                // count.
                seedEntity.Attributes.Add(new KeyValuePair<string, object>("lantebex_licensedusers", Convert.ToInt32(attribute.Value)));
            }
            if (attribute.Key == "lantebex_licensetype")
            {
                int val = 0;
                int.TryParse(attribute.Value.ToString(), out val);
                // License type text that will not parse becomes option value 0.
                seedEntity.Attributes.Add(new KeyValuePair<string, object>("lantebex_licensetype", new OptionSetValue(val)));
            }
        }


        try
        {
            var orgService1 = orgService;
            orgService1.Create(seedEntity);
        }
        catch (Exception ex)
        {
            throw new InvalidPluginExecutionException(ex.Message);
        }
        return seedEntity;
    }
    #endregion

    #region Update LicenseRecord
    /// <summary>
    /// Writes only the license key and type from a server reply onto an existing record; because
    /// the entity carries just those columns, Update leaves the other columns as they are.
    /// </summary>
    public void UpdateLicenseRecord(Entity licenseRecords, IOrganizationService orgService, LicenseEntity licenseEntity)
    {
        string serviceApi = string.Empty;
        var seedEntity = new Entity { LogicalName = licenseRecords.LogicalName, Id = licenseRecords.Id };
        foreach (var attribute in licenseEntity.Attributes)
        {

            serviceApi = serviceApi + attribute.Key + ",";

            // With a repeated key entry the last value wins, while the type below keeps the first.
            if (attribute.Key == "lantebex_licensekey")
                seedEntity.Attributes["lantebex_licensekey"] = attribute.Value;
            if (attribute.Key == "lantebex_licensetype" && !seedEntity.Attributes.Contains("lantebex_licensetype"))
            {
                int val = 0;
                int.TryParse(attribute.Value.ToString(), out val);
                seedEntity.Attributes.Add(new KeyValuePair<string, object>("lantebex_licensetype", new OptionSetValue(val)));
            }
        }
        orgService.Update(seedEntity);
    }
    #endregion


    /// <summary>
    /// Reads a JSON date of the form "/Date(ms)/" by adding the milliseconds to a base date. For
    /// example, "/Date(86400000)/" gives one day after the base. With an offset such as "+0100" the
    /// text no longer parses, so v stays 0 and the base date itself is returned. Null or empty
    /// input, and any exception, give null.
    /// </summary>
    public static Nullable<DateTime> ConvertToNallableDate(string date)
    {

        Nullable<DateTime> returnDate = null;
        try
        {
            if (!string.IsNullOrEmpty(date))
            {
                date = date.Replace("/Date(", string.Empty).Replace(")/", string.Empty);
                int pos = date.IndexOf("+");
                if (pos < 0)
                    pos = date.IndexOf("-");
                long v = 0;
                long.TryParse(date, out v);
                var en = new System.Globalization.CultureInfo("en-GB");
                DateTime date1 = new DateTime();
                // The base date comes from parsing "1970,1,1" under en-GB; if that parse failed,
                // TryParse would leave DateTime.MinValue.
                DateTime.TryParse("1970,1,1", en, System.Globalization.DateTimeStyles.None, out date1);
                date1 = date1.AddMilliseconds(v);
                returnDate = date1; ;
            }
        }
        catch { }

        return returnDate;
    }

    #region Get user count
    /// <summary>
    /// Counts enabled users minus exclusions. For example, 10 enabled users, 2 with caltype 1 and
    /// one named "Support User" give 10 - 2 - 1 = 7.
    /// </summary>
    private int getUserCount(IOrganizationService orgService)
    {
        bool isSupportUser = false;
        bool isAdminUser = false;
        int userCount = 0;
        OrganizationServiceContext orgServiceContext = new OrganizationServiceContext(orgService);
        var query = new QueryExpression
        {
            ColumnSet = new ColumnSet("fullname", "caltype", "accessmode"),
            EntityName = "systemuser",
            Criteria = new FilterExpression()
        };
        var exp = new ConditionExpression
        {
            AttributeName = "isdisabled",
            Operator = ConditionOperator.Equal,
        };
        exp.Values.Add(false);

        query.Criteria.Conditions.Add(exp);

        var entityCollection = orgService.RetrieveMultiple(query);

        // Without an entity list the count is 0.
        if (entityCollection.Entities == null)
        {
            return 0;
        }
        userCount = entityCollection.Entities.Count;

        foreach (var entityType in entityCollection.Entities.ToList())
        {
            foreach (var entityRow in entityType.Attributes)
            {
                if (entityRow.Key == "fullname")
                {
                    // "Support User" and "Delegated Admin" each lower the count once in total,
                    // however many users carry that name.
                    if (entityRow.Value.ToString() == "Support User")
                    {
                        isSupportUser = true;

                    }
                    else if (entityRow.Value.ToString() == "Delegated Admin")
                    {
                        isAdminUser = true;
                    }

                }
                // One user can be subtracted twice, once for caltype 1 and once for accessmode 4.
                if (entityRow.Key == "caltype" && ((OptionSetValue)entityRow.Value).Value == 1)
                {
                    userCount--;
                }
                if (entityRow.Key == "accessmode" && ((OptionSetValue)entityRow.Value).Value == 4)
                {
                    userCount--;
                }
            }
        }

        if (isSupportUser == true)
        {
            userCount = userCount - 1;
        }
        if (isAdminUser == true)
        {
            userCount = userCount - 1;
            return userCount;
        }
        else
            return userCount;
    }
    #endregion

    #region CallWebService
    /// <summary>
    /// Sends organization, product and contact details to the licensing server and deserializes the
    /// JSON reply into a LicenseEntity.
    /// </summary>
    private LicenseEntity CreateTrailLicense(Entity licenseSettings, string productName, string organizationName, string organizationId)
    {
        // The product name PurchaseManager is sent as PurchaseOrder.
        if (productName == "PurchaseManager")
            productName = "PurchaseOrder";
        string uri = licensingServer + "//ProductLicense/CreateTrailLicense";

        //Create Web request to get license key
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(uri));
        req.KeepAlive = false;


        // Missing settings columns become empty strings, so every label below is always present.
        string email = ((licenseSettings.Attributes.Contains("lantebex_email")) ? licenseSettings.Attributes["lantebex_email"].ToString() : "");
        string city = ((licenseSettings.Attributes.Contains("lantebex_city")) ? licenseSettings.Attributes["lantebex_city"].ToString() : "");
        string country = ((licenseSettings.Attributes.Contains("lantebex_country")) ? licenseSettings.Attributes["lantebex_country"].ToString() : "");
        string firstName = ((licenseSettings.Attributes.Contains("lantebex_firstname")) ? licenseSettings.Attributes["lantebex_firstname"].ToString() : "");
        string lastName = ((licenseSettings.Attributes.Contains("lantebex_lastname")) ? licenseSettings.Attributes["lantebex_lastname"].ToString() : "");
        string phone = ((licenseSettings.Attributes.Contains("lantebex_phone")) ? licenseSettings.Attributes["lantebex_phone"].ToString() : "");
        string street1 = ((licenseSettings.Attributes.Contains("lantebex_street1")) ? licenseSettings.Attributes["lantebex_street1"].ToString() : "");
        string street2 = ((licenseSettings.Attributes.Contains("lantebex_street2")) ? licenseSettings.Attributes["lantebex_street2"].ToString() : "");
        string street3 = ((licenseSettings.Attributes.Contains("lantebex_street3")) ? licenseSettings.Attributes["lantebex_street3"].ToString() : "");
        string state = ((licenseSettings.Attributes.Contains("lantebex_state")) ? licenseSettings.Attributes["lantebex_state"].ToString() : "");
        string postalCode = ((licenseSettings.Attributes.Contains("lantebex_postalcode")) ? licenseSettings.Attributes["lantebex_postalcode"].ToString() : "");
        string website = ((licenseSettings.Attributes.Contains("lantebex_website")) ? licenseSettings.Attributes["lantebex_website"].ToString() : "");
        string customerName = ((licenseSettings.Attributes.Contains("lantebex_name")) ? licenseSettings.Attributes["lantebex_name"].ToString() : "");
        string fax = ((licenseSettings.Attributes.Contains("lantebex_fax")) ? licenseSettings.Attributes["lantebex_fax"].ToString() : "");
        // Each form field is one string of "Label :value" pairs separated by commas.
        string mainAccountText = "Email :" + email + ",City :" + city + ",Country :" + country + ",Fax :" + fax + ",FirstName :" + firstName + ",LastName :" + lastName + ",Phone :" + phone + ",Street1 :"
            + street1 + ",Street2 :" + street2 + ",Street3 :" + street3 + ",State :" + state + ",PostalCode :" + postalCode + ",Website :" + website + ",CustomerName :" + customerName;

        string licenceText = "OrgName : " + organizationName + " ,OrgId :" + organizationId + ",Name :" + productName;

        string postDataString = "strlicence=" + licenceText + "&straccount=" + mainAccountText;
        // ASCII encoding replaces every non-ASCII character with '?', and the byte count it yields
        // is the ContentLength.
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(postDataString);
        req.Method = "POST";
        req.ContentType = "application/x-www-form-urlencoded";
        req.ContentLength = bytes.Length;

        using (Stream os = req.GetRequestStream())
        {
            os.Write(bytes, 0, bytes.Length);
        }
        LicenseEntity license1 = null;
        try
        {
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
            {
                string response = sr.ReadToEnd();
                // An empty reply body leaves the result null.
                if (!string.IsNullOrEmpty(response))
                {
                    var ser = new DataContractJsonSerializer(typeof(LicenseEntity));
                    using (var stream = new MemoryStream(Encoding.ASCII.GetBytes(response)))
                        license1 = (LicenseEntity)ser.ReadObject(stream);
                }
            }
        }
        catch (WebException ex)
        {
            // On an HTTP error status the server's body becomes the plugin error message; any
            // other WebException is swallowed and null is returned.
            if (ex.Status == WebExceptionStatus.ProtocolError)
            {
                using (HttpWebResponse resp = (HttpWebResponse)ex.Response)
                using (Stream os = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(os))
                {
                    string response = sr.ReadToEnd();
                    throw new InvalidPluginExecutionException(response);
                }
            }
        }
        return license1;
    }
    #endregion

    #region Get License
    /// <summary>
    /// Same exchange as CreateTrailLicense but without a catch, so network or HTTP errors propagate
    /// out of Execute.
    /// </summary>
    private LicenseEntity GetLicense(string orgName, string orgId, string productName)
    {
        string uri = licensingServer + "/ProductLicense/RetrieveLicence";
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
        req.KeepAlive = false;
        string postDataString = "orgName=" + orgName + "&orgId=" + orgId + "&productName=" + productName;
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(postDataString);
        req.Method = "POST";
        req.ContentType = "application/x-www-form-urlencoded";
        req.ContentLength = bytes.Length;

        using (Stream os = req.GetRequestStream())
        {
            os.Write(bytes, 0, bytes.Length);
        }

        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
        {
            string response = sr.ReadToEnd();
            var ser = new DataContractJsonSerializer(typeof(LicenseEntity));
            LicenseEntity license1 = null;
            using (var stream = new MemoryStream(Encoding.ASCII.GetBytes(response)))
                license1 = (LicenseEntity)ser.ReadObject(stream);
            return license1;
        }
    }
    #endregion

    #region ValidateSerial
    /// <summary>
    /// Returns only the validity flag of the first tuple produced by the three-argument overload.
    /// </summary>
    private static bool validateSerial(string strSerialNumber, string strCompanyName)
    {
        var returnString = validateSerial(strSerialNumber, strCompanyName, false);
        if (returnString != null)
        {
            return returnString.ElementAt(0).Item2;
        }

        return false;
    }

    /// <summary>
    /// Decodes a hyphenated hex serial: hyphens are removed, each hex pair becomes a character, and
    /// each character is XORed with the key character at the same index. Zero characters are
    /// dropped, then a trailing date and a leading name are read. isNewLicense is not read. The
    /// list holds one tuple, or is empty when nothing decodes.
    /// </summary>
    private static List<Tuple<DateTime, bool>> validateSerial(string strSerialNumber, string strCompanyName, bool isNewLicense)
    {
        List<Tuple<DateTime, bool>> list = new List<Tuple<DateTime, bool>>();
        bool IS_VALID = true;
        string trimmedSerial = strSerialNumber.Trim();
        string endValue = "";
        string[] arr = trimmedSerial.Split(new char[] { '-' });
        string serialHex = "";
        for (int i = 0; i < arr.Length; i++)
            serialHex += arr[i];
        // For example, "41-42" becomes "4142" and then "AB".
        string hexDecryptValue = HexToDecimal(serialHex);
        string ekey = "LICENSE_XOR_KEY_PLACEHOLDER";
        char[] ch = hexDecryptValue.ToCharArray();
        char[] ch1 = ekey.ToCharArray();

        // The array is as long as the hex text, twice the decoded length, so its second half stays
        // zero.
        char[] decreptedChar = new char[serialHex.Length];
        for (int i = 0; i < hexDecryptValue.Length; i++)
        {
            decreptedChar[i] = (char)(Convert.ToInt32(hexDecryptValue[i]) ^ Convert.ToInt32(ch1[i]));
        }

        // The last nine cells are skipped, and zero characters are left out of endValue.
        for (int i = 0; i < decreptedChar.Length - 9; i++)
        {
            if (decreptedChar[i] != 0)
                endValue = endValue + Convert.ToString(decreptedChar[i]);
        }
        if (endValue != "")
        {
            string custname = endValue.Substring(0, endValue.Length - 8);
            // The last eight characters are read as two-digit month, two-digit day and four-digit
            // year; non-numeric or out-of-range parts throw.
            DateTime expiryDate = new DateTime(Convert.ToInt32(endValue.Substring(endValue.Length - 4)), Convert.ToInt32(endValue.Substring(endValue.Length - 8, 2)), Convert.ToInt32(endValue.Substring(endValue.Length - 6, 2)));
            TimeSpan validDate = (expiryDate - DateTime.Now.Date);

            // Still valid on the expiry day itself, because Days turns negative only after it.
            if (validDate.Days < 0)
            {
                IS_VALID = false;
            }


            // Ordinal comparison: Execute passes a lower-cased name, so the encoded name matches
            // only when it is lower-case too.
            if (custname != strCompanyName)
            {
                IS_VALID = false;
            }
            list.Add(new Tuple<DateTime, bool>(expiryDate, IS_VALID));
        }
        return list;

    }

    /// <summary>
    /// Turns each pair of hex digits into the character with that code; an odd trailing digit is
    /// ignored and non-hex text throws FormatException.
    /// </summary>
    public static string HexToDecimal(string srln)
    {
        string temp1 = "";
        while (srln.Length > 1)
        {
            temp1 += Convert.ToChar(Convert.ToUInt32(srln.Substring(0, 2), 16));
            srln = srln.Substring(2, srln.Length - 2);
        }

        return temp1;
    }

    /// <summary>
    /// Lowers each character code by 19, undoing Encrypt; for example 'T' (84) becomes 'A' (65).
    /// </summary>
    private static string Decrypt(string Text)
    {
        char[] ABC = Text.ToCharArray();
        Text = "";
        for (int i = 0; i < ABC.Length; ++i)
        {
            ABC[i] = (char)(Convert.ToInt32(ABC[i]) - 19);
            Text = Text + ABC[i];
        }
        return Text;
    }

    /// <summary>
    /// Raises each character code by 19; Decrypt reverses it.
    /// </summary>
    private static string Encrypt(string TextToEncrypt)
    {
        char[] ABC = TextToEncrypt.ToCharArray();
        TextToEncrypt = "";
        for (int i = 0; i < ABC.Length; ++i)
        {
            ABC[i] = (char)(Convert.ToInt32(ABC[i]) + 19);
            TextToEncrypt = TextToEncrypt + ABC[i];
        }
        return TextToEncrypt;
    }

    /// <summary>
    /// Builds a serial from a seat count and a name: six hex digits of 555 plus the seats, split
    /// 3-3, then four check characters from the name. For example, "ab" with 10 seats gives
    /// "000-235" and "00F3", joined as "000-235-00F3".
    /// </summary>
    private static string SerialKeyGenerator(string selOrgName, string users)
    {
        string strSerial = "", strHex = "";

        int intdate = 555;
        int intusers;
        // Blank or non-numeric seat text counts as 0.
        int.TryParse(users.Trim() != string.Empty ? users : "0", out intusers);
        intdate += intusers;
        string strhexdecimalCompResource = selOrgName;
        char[] cBytes = new char[strhexdecimalCompResource.Length];
        strhexdecimalCompResource.CopyTo(0, cBytes, 0, strhexdecimalCompResource.Length);
        int intCharFreq = 0;
        foreach (char ch in cBytes)
        {
            intCharFreq = intCharFreq + ch;
        }
        // Check characters come from the sum of character codes. For "ab" the sum is 97 + 98 =
        // 195: 195 % 13 = 0 gives '0', 195 % 3 = 0 gives '0', 195 % 10 = 5 gives 'F' and 195 % 4 =
        // 3 gives '3'.
        string strf = "" + (char)((intCharFreq % 13) + 48) + (char)((intCharFreq % 3) + 48) + (char)((intCharFreq % 10) + 65) + (char)((intCharFreq % 4) + 48);
        string strblock1 = "";
        string strdmblock1 = DecimalToBase(intdate, 16, 6);

        // Splitting at index 3 turns "000235" into "000" and "235", which are rejoined with a
        // hyphen.
        strblock1 = strdmblock1.Insert(3, "#");
        string[] strblock2 = strblock1.Split('#');
        strHex = strblock2[0] + "-" + strblock2[1];

        strSerial = strHex + "-" + strf;
        return strSerial;

    }

    /// <summary>
    /// Fixed-width conversion, left-padded with zeros, in which digits 10 to 15 print as A to F.
    /// For example, 565 in base 16 gives remainders 5, 3 and 2, filled from the right, so "000235".
    /// Zero gives all zeros. A value needing more than MaxSize digits drives dsize below zero and
    /// throws IndexOutOfRangeException.
    /// </summary>
    private static string DecimalToBase(int iDec, int numbase, int MaxSize)
    {
        //string of valid characters
        string rValue = "";
        char[] ArrRange = { 'A', 'B', 'C', 'D', 'E', 'F' };
        int[] maxdegrit = { 10, 11, 12, 13, 14, 15 };
        int[] mapped = { 0, 1, 2, 3, 4, 5 };
        int[] ConvertVal = new int[MaxSize];
        int dsize = MaxSize;
        //convert
        while (iDec > 0)
        {
            Int32 rem = iDec % numbase;
            iDec = iDec / numbase;
            // Remainders are stored from the last cell backwards, so the most significant digit
            // ends up leftmost.
            ConvertVal[--dsize] = rem;
        }
        for (int k = 0; k < ConvertVal.Length; k++)
            if ((int)ConvertVal.GetValue(k) >= 10)
                rValue += ArrRange[((int)ConvertVal.GetValue(k) % 10)];
            else
                rValue += ConvertVal.GetValue(k);
        return rValue;
    }

    #endregion
}
