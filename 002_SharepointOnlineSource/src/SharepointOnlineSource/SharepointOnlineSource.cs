/*
 * Exposes a SharePoint Online list as the single output of an SSIS source component.
 * ProvideComponentProperties creates one output and five custom properties, which the other
 * methods read by position. Validate checks those settings and calls ReinitializeMetaData when
 * they change. That method rebuilds the external metadata and output columns from the list's
 * fields, reusing the output-column names a user set earlier. PreExecute maps each column's "Id"
 * property to its buffer column, and PrimeOutput then loads all list items and writes one buffer
 * row per item, turning user, lookup, URL and multi-value fields into text.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using System.Linq;
using System.Security;
using Microsoft.SharePoint.Client;
using System.Linq.Expressions;


// disable warnings: 618 (DataType is Obsolete), 619 (DtsConvert.GetExtendedType is Obsolete)
#pragma warning disable 0618, 0619

namespace SharepointOnlineSource
{
    /// <summary>
    /// The class registers as an SSIS source adapter. The metadata methods and the runtime methods
    /// share the client context and the lookup dictionaries held below.
    /// </summary>
    [DtsPipelineComponent(
        DisplayName = "SharepointOnlineSource",
        ComponentType = ComponentType.SourceAdapter,
        IconResource = "SharepointOnlineSource.source16.ico",
        Description ="Source Component to fetch data from sharepoint online"
    )]
    public class SharepointOnlineSource : PipelineComponent
    {

        public FieldCollection fs { get; set; }
        public string query1 { get; set; }

        /// <summary>
        /// Replaced on every getconnection call. getaccessiblecolumns and PrimeOutput both read it
        /// after connecting, so it always holds the most recent credentials.
        /// </summary>
        ClientContext cont;
        Web web;


        /// <summary>
        /// These hold the last server, user, password and list that triggered a metadata refresh in
        /// Validate. They live only in this instance and start as null, so the first Validate with
        /// real values always refreshes.
        /// </summary>
        string temp_server;
        string temp_user;
        string temp_password;
        string temp_listname;

        // Buffer lookup for column IDs and the buffer column numbers they map to
        public Dictionary<string, Int32> _bufferLookup { get; set; }

        // Buffer lookup for column IDs and the buffer data types they map to
        public Dictionary<string, Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType> _bufferLookupDataType { get; set; }


        /// <summary>
        /// Resets the component, then creates one output and five custom properties. Other methods
        /// read the properties by index in creation order: 0 Server, 1 User, 2 Password, 3 List
        /// name, 4 ReadOnly Columns. Reordering these blocks would break every indexed read.
        /// </summary>
        public override void ProvideComponentProperties()
        {
            // Reset the component.
            base.RemoveAllInputsOutputsAndCustomProperties();
            // Clears any runtime connections, so the component holds no connection-manager entries
            // and builds its own SharePoint connection from the custom properties.
            ComponentMetaData.RuntimeConnectionCollection.RemoveAll();

            // Add component info
            ComponentMetaData.Name = "SharepointOnlineSource";
            ComponentMetaData.Description = "Source Component to fetch data from sharepoint online";
            ComponentMetaData.ContactInfo = "support@componentvendor.example";

            // This is the only output. PreExecute, PrimeOutput and ReinitializeMetaData all read
            // it as OutputCollection[0].
            IDTSOutput100 output = ComponentMetaData.OutputCollection.New();
            output.Name = "OutputFromSharepointOnlineSource";

            //Adding Sharepoint Server URL
            IDTSCustomProperty100 serverURL = ComponentMetaData.CustomPropertyCollection.New();
            serverURL.Name = "Server";
            // CPET_NOTIFY lets package expressions set the property, and the component is told
            // when the value changes.
            serverURL.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            serverURL.Description = "name of sharepoimnt server <mysite>.sharepoint.com";
            serverURL.Value = @"https://<mysite>@sharepoint.com";

            //Adding Sharepoint Online USer name
            IDTSCustomProperty100 user = ComponentMetaData.CustomPropertyCollection.New();
            user.Name = "User";
            user.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            user.Description = "USER nAME FOR sHAREPOINT ONLINE AUTHENTICATION";
            // Validate compares the server, user, password and list name against these exact
            // default strings and skips the metadata refresh while any of them is unchanged.
            user.Value = "<user>@<my site>.microsoft.com";

            //Adding Sharepoint online Password
            IDTSCustomProperty100 password = ComponentMetaData.CustomPropertyCollection.New();
            password.Name = "Password";
            password.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            // Marks the password to be encrypted when the package is saved.
            password.EncryptionRequired = true;
            password.Description = "Password for sharepoint online user";
            password.Value = "<Password>";

            //Adding name of the List
            IDTSCustomProperty100 listName = ComponentMetaData.CustomPropertyCollection.New();
            listName.Name = "List name";
            listName.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            listName.Description = "Name of HSraepoint list we need to fetch";
            listName.Value = "<List>";

            //Adding option to include read only columns
            IDTSCustomProperty100 IncludeReadOnly = ComponentMetaData.CustomPropertyCollection.New();
            IncludeReadOnly.Name = "ReadOnly Columns";
            IncludeReadOnly.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            IncludeReadOnly.Description = "Do you want read only columns as well?";
            // Validate accepts only "Yes" or "No" here, in any letter case. getaccessiblecolumns
            // treats anything other than "NO" as including read-only fields.
            IncludeReadOnly.Value = "No";




        }


#region Private Functions
/// <summary>
/// Builds a new client context for the site URL and attaches SharePoint Online credentials. Nothing
/// is sent to the server until ExecuteQuery is called on the context.
/// </summary>
public void getconnection(string server,string username,string password)
{
    cont = new ClientContext(server);
    SecureString securePassword = new SecureString();
    // SharePointOnlineCredentials needs a SecureString, so the plain password is copied in one
    // character at a time.
    foreach(char chr in password.ToCharArray())
    {
        securePassword.AppendChar(chr);
    }
    cont.Credentials = new SharePointOnlineCredentials(username, securePassword);
  }

/// <summary>
/// Returns the list fields that become output columns. It runs two round trips: one loads the web,
/// and one loads the filtered field collection of the list with the given title. Callers use the
/// result to map each column's "Id" value back to a field's internal name.
/// </summary>
public List<Microsoft.SharePoint.Client.Field>getaccessiblecolumns(string server,string username,string password,string listname)
{
    string includeReadOnly = ComponentMetaData.CustomPropertyCollection[4].Value;
    getconnection(server,username,password);
    // This local hides the web field. PrimeOutput reloads the web into the field itself.
    Web web = cont.Web;
    cont.Load(web);
    cont.ExecuteQuery();
    var list = web.Lists.GetByTitle(listname);
    var fs = list.Fields;
    // With "NO", hidden, read-only, "_Hidden"-group and attachment fields are dropped, but ID is
    // kept. For example, the read-only ID field passes through the trailing InternalName test,
    // while a read-only Created field is excluded.
    if (includeReadOnly.ToUpper() == "NO")
    {
        cont.Load(fs, fields => fields.Where(field => !(field.Hidden || field.ReadOnlyField || field.Group == "_Hidden" || field.FieldTypeKind == FieldType.Attachments) || field.InternalName == "ID"));
    }
    else
    {
        // With read-only fields included, only hidden, "_Hidden"-group and attachment fields are
        // dropped.
        cont.Load(fs, fields => fields.Where(field => !(field.Hidden || field.Group == "_Hidden" || field.FieldTypeKind == FieldType.Attachments)));
    }
    list.GetRelatedFields();
    // The Load calls above only queue requests. fs has no contents until this query runs, so
    // ToList must come after it.
    cont.ExecuteQuery();
    return fs.ToList();
}

        #endregion


        /// <summary>
        /// Returns VS_ISBROKEN at the first failing check, in order: server, user, password, list
        /// name, read-only option. Only when every check passes and a setting differs from the
        /// cached values does it refresh the metadata.
        /// </summary>
        public override DTSValidationStatus Validate()
        {
            DTSValidationStatus returnVal = DTSValidationStatus.VS_ISVALID;
            string server = ComponentMetaData.CustomPropertyCollection[0].Value;
            string user = ComponentMetaData.CustomPropertyCollection[1].Value;
            string password = ComponentMetaData.CustomPropertyCollection[2].Value;
            string listname = ComponentMetaData.CustomPropertyCollection[3].Value;
            string includeReadOnly = ComponentMetaData.CustomPropertyCollection[4].Value;
            string[] serverarr = server.Split('.');
            string[] usernamearr = user.Split('@');
            if (serverarr.Length < 3 || serverarr[0].Equals("") || !serverarr[1].ToLower().Equals("sharepoint") || !serverarr[2].ToLower().Contains("com"))
                {
                returnVal = DTSValidationStatus.VS_ISBROKEN;
            }
            else if (usernamearr.Length != 2 || usernamearr[0].Equals("") || !usernamearr[1].ToLower().Contains(".com"))
            {
                returnVal = DTSValidationStatus.VS_ISBROKEN;
            }
            else if (password.Equals(""))
            {
                returnVal = DTSValidationStatus.VS_ISBROKEN;
            }
            else if (listname == "")
            {
                returnVal = DTSValidationStatus.VS_ISBROKEN;
            }
            else if (includeReadOnly.ToUpper() != "NO" && includeReadOnly.ToUpper() != "YES")
            {
                returnVal = DTSValidationStatus.VS_ISBROKEN;
            }
            else if (server != temp_server || user != temp_user || password != temp_password || listname != temp_listname)
            {

                // The cache is updated only when all four settings differ from their defaults.
                // This keeps an unconfigured component from trying to connect.
                if (server != @"https://<mysite>@sharepoint.com" && listname != "<List>" && user != "<user>@<my site>.microsoft.com" && password != "<Password>")
                {
                    temp_listname = listname;
                    temp_password = password;
                    temp_server = server;
                    temp_user = user;

                    // Rebuilds the columns straight away. A connection or list error raised there
                    // propagates out of Validate.
                    ReinitializeMetaData();

                }
            }
            return returnVal;
        }


        /// <summary>
        /// Rebuilds the output columns from the current list fields, carrying over any names the
        /// user changed in the designer. It first records the mapping of "Id" to output-column
        /// name, then removes the old columns before recreating them.
        /// </summary>
        public override void ReinitializeMetaData()
        {

            IDTSOutput100 output;

            //  map output columns to custom properties
            //  this will allow us to preserve column metadata properties
            //  after a metadata refresh for existing columns

            Dictionary<string, string> existingColumnData = new Dictionary<string, string>();


            // check if the output columns exist
            // if so, create a mapping and remove them
            if ((ComponentMetaData.OutputCollection.Count != 0))
            {
                output = ComponentMetaData.OutputCollection[0];

                // Pairs each output column with its external metadata column through
                // ExternalMetadataColumnID. The SharePoint key is stored in the metadata column's
                // "Id" property, and the name the user sees is on the output column.
                var outputCols =
                    from col in output.OutputColumnCollection.Cast<IDTSOutputColumn100>()
                    join metaCol in output.ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>()
                        on col.ExternalMetadataColumnID equals metaCol.ID
                    select new
                    {
                        ColumnName = col.Name,
                        SpColName = (string)metaCol.CustomPropertyCollection["Id"].Value
                    };

                // The result is keyed by the SharePoint Id. For example, if the user renamed the
                // column for field "Title" to "ItemName", the entry is "Title" → "ItemName".
                // ToDictionary throws if two metadata columns share an Id.
                existingColumnData = outputCols.ToDictionary(a => a.SpColName, a => a.ColumnName);

                // Remove the all output columns
                output.OutputColumnCollection.RemoveAll();
                // Remove the all metadata columns
                output.ExternalMetadataColumnCollection.RemoveAll();

            }
            else
            {
                // Runs only when no output exists. It creates one and enables external metadata,
                // so the metadata columns can be added below.
                output = ComponentMetaData.OutputCollection.New();
                output.Name = "Public List Output";
                output.ExternalMetadataColumnCollection.IsUsed = true;
            }


            // populate the output
            LoadDataSourceInformation(output, existingColumnData);

            // let the component do its own thing    
            base.ReinitializeMetaData();
        }

        /// <summary>
        /// Starts column creation only when both the server URL and list name properties are
        /// non-null. Otherwise the output is left without columns.
        /// </summary>
        private void LoadDataSourceInformation(IDTSOutput100 output, Dictionary<string, string> existingColumnData)
        {
            // connect serverURL,user,password and listname from custom properties

            if ((ComponentMetaData.CustomPropertyCollection[0].Value != null)
                && (ComponentMetaData.CustomPropertyCollection[3].Value != null))
            {
                var serverURL = (string)ComponentMetaData.CustomPropertyCollection[0].Value;
                var listname = (string)ComponentMetaData.CustomPropertyCollection[3].Value;

                // create the metadata columns
                CreateExternalMetaDataColumns(output, serverURL, listname,existingColumnData);
            }


        }
        /// <summary>
        /// For each accessible field, creates an external metadata column and an output column.
        /// Each pair gets a name, a description, an SSIS data type and an "Id" property that later
        /// lookups key on. If anything throws, the metadata columns are cleared and the exception
        /// is rethrown.
        /// </summary>
        private void CreateExternalMetaDataColumns(IDTSOutput100 output, string server, string list, Dictionary<string, string> existingColumnData)
        {
            try
            {

                List<Microsoft.SharePoint.Client.Field> fieldslist = getaccessiblecolumns(server, ComponentMetaData.CustomPropertyCollection[1].Value, ComponentMetaData.CustomPropertyCollection[2].Value, list);

                // Collects titles used by more than one field. Those fields get a disambiguated
                // column name below.
                var groupedColms =
                    from n in fieldslist
                    group n by n.Title into g
                    where g.Count() > 1
                    select g.Key;

                foreach (Microsoft.SharePoint.Client.Field field in fieldslist)
                {
                    // map datatypes
                    IDTSExternalMetadataColumn100 column = output.ExternalMetadataColumnCollection.New();

                    // A field with a saved mapping keeps its earlier column name. The key is
                    // chosen the same way as the "Id" property further down: EntityPropertyName
                    // for read-only fields, InternalName for the rest.
                    if(existingColumnData.ContainsKey(field.InternalName) || existingColumnData.ContainsKey(field.EntityPropertyName))
                    {
                        if (field.ReadOnlyField)
                        {
                            column.Name = existingColumnData[field.EntityPropertyName];
                        }
                        else
                        {
                            column.Name = existingColumnData[field.InternalName];
                        }
                    }
                    else if(!groupedColms.Contains(field.Title))
                    {
                        column.Name = field.Title;
                    }
                    else
                    {
                        // For example, two fields titled "Status" with internal names "Status" and
                        // "Status0" become "Status (Status)" and "Status (Status0)".
                        column.Name = field.Title + " (" + field.InternalName + ")";
                    }

                    if (field.ReadOnlyField)
                    {
                        column.Description = field.EntityPropertyName;
                    }
                    else
                    {
                        column.Description = field.Title;
                    }
                    column.Length = 0;
                    column.Precision = 0;
                    column.Scale = 0;

                    // The field kind's name is tested as a substring of each pipe-separated list.
                    // Boolean-like kinds map to DT_BOOL, DateTime to DT_DBTIMESTAMP, Number and
                    // Currency to DT_R8, Counter and Integer to DT_I4, and Guid to DT_GUID.
                    if ("Boolean|AllDayEvent|Attachments|CrossProjectLink|Recurrence".Contains(field.FieldTypeKind.ToString()))
                    {
                        column.DataType = Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType.DT_BOOL;
                    }else if (field.FieldTypeKind.ToString() == "DateTime")
                    {
                        column.DataType = Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType.DT_DBTIMESTAMP;
                    }
                    else if("Number|Currency".Contains(field.FieldTypeKind.ToString()))
                    {
                        column.DataType = Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType.DT_R8;
                    } else if("Counter|Integer".Contains(field.FieldTypeKind.ToString()))
                    {
                        column.DataType = Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType.DT_I4;
                    }
                    else if("Guid".Contains(field.FieldTypeKind.ToString()))
                    {
                        column.DataType = Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType.DT_GUID;
                    }
                    else
                    {
                        // Every other kind, including text, choice, user, lookup and URL fields,
                        // becomes a 4000-character Unicode string. This is why PrimeOutput can
                        // write the flattened text for those kinds.
                        column.DataType = Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType.DT_WSTR;
                        column.Length = 4000;
                    }



                    // save the data type in the column custom properties
                    IDTSCustomProperty100 property = column.CustomPropertyCollection.New();
                    // "Id" is the key that ReinitializeMetaData, PreExecute and PrimeOutput all
                    // use to get from a column back to its SharePoint field.
                    property.Name = @"Id";
                    property.Description = field.EntityPropertyName;

                    // Read-only fields are keyed by EntityPropertyName and the rest by
                    // InternalName. PrimeOutput uses the same rule to find the field.
                    if (field.ReadOnlyField)
                    {
                        property.Value = field.EntityPropertyName;
                    }
                    else
                    {
                        property.Value = field.InternalName;
                    }

                    // create (internal) output column of same type
                    IDTSOutputColumn100 col = output.OutputColumnCollection.New();
                    // The output column mirrors the metadata column's name and description, and is
                    // linked to it by ID for the joins in ReinitializeMetaData and PreExecute.
                    col.Name = column.Name;
                    col.Description = column.Description;
                    col.ExternalMetadataColumnID = column.ID;
                    // copy the custom properties
                    IDTSCustomProperty100 propertynew = col.CustomPropertyCollection.New();
                    // The "Id" property is copied onto the output column because PrimeOutput reads
                    // it from there, not from the metadata column.
                    propertynew.Name = property.Name;
                    propertynew.Description = property.Description;
                    propertynew.Value = property.Value;


        // The last argument is the code page. It is 0 because none of the mapped types is a
        // non-Unicode string.
        col.SetDataTypeProperties(column.DataType, column.Length, column.Precision, column.Scale, 0);

                }
            }
            catch (Exception ex)
            {
                // in case of an exception, remove all recently added metadata columns
                output.ExternalMetadataColumnCollection.RemoveAll();
                // The metadata columns were cleared just above, and rethrowing passes the failure
                // to the caller, such as Validate.
                throw;
            }

        }


        // The SSIS pipeline indexes buffer columns by lineage ID.
        // PreExecute joins the external metadata columns with the output columns mapped to them
        // and stores the buffer column numbers and data types in dictionaries,
        // so this lookup is only performed once per execution instead of once per row.

        public override void PreExecute()
        {
            // Builds two dictionaries keyed by each column's "Id" value, one for the buffer column
            // index and one for the SSIS data type. PrimeOutput then finds a column's buffer
            // position without searching by lineage ID for every row.
            base.PreExecute();

            // Create a table of output cols to external meta data columns
            var outputCols =
                from col in ComponentMetaData.OutputCollection[0].OutputColumnCollection.Cast<IDTSOutputColumn100>()
                join metaCol in ComponentMetaData.OutputCollection[0].ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>()
                    on col.ExternalMetadataColumnID equals metaCol.ID
                select new
                {
                    // FindColumnByLineageID turns the output column's lineage ID into its index in
                    // the output buffer.
                    Name = (string)metaCol.CustomPropertyCollection["Id"].Value,
                    BufferColumn = BufferManager.FindColumnByLineageID(ComponentMetaData.OutputCollection[0].Buffer, col.LineageID)
                };

            // Store the table in a lookup
            _bufferLookup = outputCols.ToDictionary(a => a.Name, a => a.BufferColumn);

            // Create a table of output cols to external meta data columns
            var outputColsDataType =
                from col in ComponentMetaData.OutputCollection[0].OutputColumnCollection.Cast<IDTSOutputColumn100>()
                join metaCol in ComponentMetaData.OutputCollection[0].ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>()
                    on col.ExternalMetadataColumnID equals metaCol.ID
                select new
                {
                    // The data type comes from the external metadata column, which is the same
                    // type CreateExternalMetaDataColumns applied to the output column.
                    Name = (string)metaCol.CustomPropertyCollection["Id"].Value,
                    DataType = metaCol.DataType
                };

            // Store the table in a lookup
            _bufferLookupDataType = outputColsDataType.ToDictionary(a => a.Name, a => a.DataType);
        }

        // PrimeOutput connects to the list, loads all items and writes one buffer row per item,
        // flattening user, url, lookup and multi-choice values into text.
        public override void PrimeOutput(
            int outputs,
            int[] outputIDs,
            PipelineBuffer[] buffers)
        {
            // Let the component define which output it is going to fill, now it only has one output.
            var output = ComponentMetaData.OutputCollection[0];
            // The buffer that receives the output rows
            var buffer = buffers[0];
            // Get connection settings
            string server = ComponentMetaData.CustomPropertyCollection[0].Value;
            string username = ComponentMetaData.CustomPropertyCollection[1].Value;
            string password = ComponentMetaData.CustomPropertyCollection[2].Value;
            string listname = ComponentMetaData.CustomPropertyCollection[3].Value;
            // Reads the settings by index and connects. getaccessiblecolumns then reconnects and
            // reloads the fields, so the Id-to-field mapping below matches the list as it is at
            // run time.
            getconnection(server, username, password);
            List<Microsoft.SharePoint.Client.Field> fieldslist = getaccessiblecolumns(server,username,password,listname);
            web = cont.Web;
            cont.Load(web);
            cont.ExecuteQuery();
            var list = web.Lists.GetByTitle(listname);
            // CreateAllItemsQuery asks for every item in the list, and all of them are loaded by
            // one ExecuteQuery before any row is written.
            var camlquery = CamlQuery.CreateAllItemsQuery();
            var items = list.GetItems(camlquery);
            cont.Load(items);
            cont.ExecuteQuery();
            // Loop through each item and add output row
            int ctr;
            // Adds one buffer row per list item, then fills each output column through the buffer
            // index that PreExecute stored for its Id.
            foreach (var item in items)
            {
            // Add a row to the output.
                buffer.AddRow();
                // Now figure out what column maps where and insert the values from the dataset.
                foreach (IDTSOutputColumn100 coll in output.OutputColumnCollection)
                {
                    // the buffer column from the lookup built in PreExecute, and the field of the column's Id
                    ctr = _bufferLookup[(string)coll.CustomPropertyCollection["Id"].Value];
                    try
                    {
                        // Finds the field by the same key rule used when the column was created.
                        // Item values are always read by InternalName, even for read-only fields
                        // keyed by EntityPropertyName.
                        var field = fieldslist.Where(f => (f.ReadOnlyField ? f.EntityPropertyName : f.InternalName) == (string)coll.CustomPropertyCollection["Id"].Value).ToList();

                        if (item[field[0].InternalName] != "")
                        {
                            // Values are flattened by their runtime type name. Users become
                            // "name:id", and a user array joins those with '|'. For example, two
                            // users give "Ann:7|Bob:12".
                            if (item[field[0].InternalName].GetType().ToString() == "Microsoft.SharePoint.Client.FieldUserValue[]")
                            {
                                FieldUserValue[] users = (FieldUserValue[])item[field[0].InternalName];
                                string joined = "";
                                foreach (FieldUserValue user in users)
                                {
                                    if (joined != "")
                                    {
                                        joined = joined + "|" + user.LookupValue + ":" + user.LookupId;
                                    }
                                    else
                                    {
                                        joined = user.LookupValue + ":" + user.LookupId;
                                    }
                                }
                                buffer[ctr] = joined;

                            }
                            else if (item[field[0].InternalName].GetType().ToString() == "Microsoft.SharePoint.Client.FieldUserValue")
                            {
                                FieldUserValue user = (FieldUserValue)item[field[0].InternalName];
                                buffer[ctr] = user.LookupValue + ":" + user.LookupId;
                            }
                            else if (item[field[0].InternalName].GetType().ToString() == "Microsoft.SharePoint.Client.FieldUrlValue")
                            {
                                FieldUrlValue url = (FieldUrlValue)item[field[0].InternalName];
                                buffer[ctr] = url.Url + ":D:" + url.Description;
                            }
                            else if (item[field[0].InternalName].GetType().ToString() == "Microsoft.SharePoint.Client.FieldLookupValue")
                            {
                                FieldLookupValue lookup = (FieldLookupValue)item[field[0].InternalName];
                                // A lookup value is written as "value:id". For example, a lookup
                                // to item 3 titled "Red" gives "Red:3".
                                buffer[ctr] = lookup.LookupValue + ":" + lookup.LookupId;
                            }
                            else if (item[field[0].InternalName].GetType().ToString() == "System.String[]")
                            {
                                string joined = "";
                                // Multi-choice values join with '|'. For example, {"A", "B"} gives
                                // "A|B", and an empty array gives "".
                                foreach (string choice in (string[])item[field[0].InternalName])
                                {
                                    if (joined != "")
                                    {
                                        joined = joined + "|" + choice;
                                    }
                                    else
                                    {
                                        joined = choice;
                                    }
                                }
                                buffer[ctr] = joined;
                            }else 
                            {
                                // Every other value is assigned as is, so the buffer converts it
                                // to the column's type, for example a bool into a DT_BOOL column.
                                buffer[ctr] = item[field[0].InternalName];
                            }
                        }
                        else
                        {
                            buffer[ctr] = "";
                        }

                        ctr = ctr + 1;
                    }
                    catch (Exception ex)
                    {
                        // If anything in this column throws, for example no matching field or a
                        // failed conversion, the column's buffer cell is left as it is for this
                        // row and the loop goes on to the next column.
                        ctr = ctr + 1;
                    }
                    }


                }
            // Close out the buffer.
                buffer.SetEndOfRowset();
            }


        }
    }
