/*
 * An SSIS source adapter that reads the items of a SharePoint Online list into the data flow.
 * ProvideComponentProperties creates five custom properties that the other methods read by
 * position: 0 server, 1 user, 2 password, 3 list and 4 the read-only flag. Validate checks their
 * format and, when the connection values change, calls ReinitializeMetaData. That call rebuilds
 * the output's external-metadata and output columns from the list's fields and keys each column by
 * an "Id" custom property. At run time PreExecute maps each Id to a buffer column, and PrimeOutput
 * loads the items and writes one row per item, flattening user, lookup, URL and string-array
 * values into text. The client context in cont is shared state: getconnection replaces it and the
 * other methods query through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SharePoint.Client;
using System.Security;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace SharepointOnlineSource
{
    [DtsPipelineComponent(DisplayName = "SharepointOnlineSource", Description = "Source Component to fetch data from sharepoint online", ComponentType = ComponentType.SourceAdapter, IconResource = "SharepointOnlineSource.source16.ico")]
    public partial class SharepointOnlineSource: PipelineComponent
    {
        /// <summary>
        /// Clears all existing outputs, connections and properties, then recreates one output and
        /// the five properties. Their creation order fixes the indexes 0 to 4 used everywhere else,
        /// so inserting a property earlier would shift every index. CPET_NOTIFY lets each property
        /// be set by an expression.
        /// </summary>
        public override void ProvideComponentProperties()
        {
            base.RemoveAllInputsOutputsAndCustomProperties();
            base.ComponentMetaData.RuntimeConnectionCollection.RemoveAll();
            base.ComponentMetaData.Name = "SharepointOnlineSource";
            base.ComponentMetaData.Description = "Source Component to fetch data from sharepoint online";
            base.ComponentMetaData.ContactInfo = "support@contact.example";

            var output = ComponentMetaData.OutputCollection.New();
            output.Name = "OutputFromSharepointOnlineSource";

            IDTSCustomProperty100 metaServerName = ComponentMetaData.CustomPropertyCollection.New();
            metaServerName.Name = "Server";
            metaServerName.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            metaServerName.Description = "name of sharepoimnt server <mysite>.sharepoint.com";
            metaServerName.Value = "https://<mysite>@sharepoint.com";

            IDTSCustomProperty100 metauser = ComponentMetaData.CustomPropertyCollection.New();
            metauser.Name = "User";
            metauser.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            metauser.Description = "USER nAME FOR sHAREPOINT ONLINE AUTHENTICATION";
            metauser.Value = "<user>@<my site>.microsoft.com";

            IDTSCustomProperty100 metapassword = ComponentMetaData.CustomPropertyCollection.New();
            metapassword.Name = "Password";
            metapassword.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            // The password is marked for encryption so the package stores it protected rather than
            // as plain text.
            metapassword.EncryptionRequired = true;
            metapassword.Description = "Password for sharepoint online user";
            metapassword.Value = "<Password>";

            IDTSCustomProperty100 metalist = ComponentMetaData.CustomPropertyCollection.New();
            metalist.Name = "List name";
            metalist.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            metalist.Description = "Name of HSraepoint list we need to fetch";
            metalist.Value = "<List>";

            IDTSCustomProperty100 metareadonlycolumns = ComponentMetaData.CustomPropertyCollection.New();
            metareadonlycolumns.Name = "ReadOnly Columns";
            metareadonlycolumns.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            metareadonlycolumns.Description = "Do you want read only columns as well?";
            // Validate accepts only "No" or "Yes" here, in any letter case.
            metareadonlycolumns.Value = "No";
        }


        /// <summary>
        /// Creates a fresh ClientContext each call and stores it in cont, replacing any earlier
        /// one. The password is copied into a SecureString one character at a time because
        /// SharePointOnlineCredentials takes a SecureString. A null password throws at ToCharArray.
        /// </summary>
        public void getconnection(String server, String username, String password)
        {
            cont = new ClientContext(server);
            var securePassword = new SecureString();
            foreach (char c in password.ToCharArray()) securePassword.AppendChar(c);
            cont.Credentials = new SharePointOnlineCredentials(username, securePassword);
        }

        public List<Field> getaccessiblecolumns(string server, string username, string password, string listname)
        {
            // The flag is read from property 4 directly, not passed in, so design time and run
            // time apply the same column filter.
            String readonlycolumns = ComponentMetaData.CustomPropertyCollection[4].Value;
           
            getconnection(server, username, password);
            var web = cont.Web;
            cont.Load(web);
            // Loads the web first so that the list lookup by title below runs against a loaded
            // context.
            cont.ExecuteQuery();
            var list = web.Lists.GetByTitle(listname);
            FieldCollection fields;            
            fields = list.Fields;
            // With "No", hidden fields, read-only fields, fields in the "_Hidden" group and
            // attachment fields are dropped, but ID is kept even though it is read-only. With any
            // other value, read-only fields are kept as well.
            if(readonlycolumns.ToUpper() == "NO"){
                cont.Load(fields, fc => fc
                    .Where(field => !(field.Hidden || field.ReadOnlyField || field.Group == "_Hidden" || field.FieldTypeKind == FieldType.Attachments) || field.InternalName=="ID"));
            }
            else{
                 cont.Load(fields, fc => fc
                    .Where(field => !(field.Hidden || field.Group == "_Hidden" || field.FieldTypeKind == FieldType.Attachments)));
            }
                list.GetRelatedFields();
           // One round trip fetches the filtered field collection queued by the Load calls above.
           cont.ExecuteQuery();
            return fields.ToList();
        }

        public override DTSValidationStatus Validate()
        {
            DTSValidationStatus validationStatus = DTSValidationStatus.VS_ISVALID;
           
            
            String server = ComponentMetaData.CustomPropertyCollection[0].Value;
            String user = ComponentMetaData.CustomPropertyCollection[1].Value;
            String password = ComponentMetaData.CustomPropertyCollection[2].Value;
            String list = ComponentMetaData.CustomPropertyCollection[3].Value;
            String readonlycolumns = ComponentMetaData.CustomPropertyCollection[4].Value;


            // A server value needs at least three non-empty dot-separated parts; "a.b.c" passes.
            // The placeholder default splits into only two parts on '.', so an untouched component
            // is reported as broken.
            string[] arrserver = server.Split('.');
            // The user must contain exactly one '@' with a non-empty part before it; "a@b" passes,
            // while "a@b@c" and "@b" fail.
            string[] arruser = user.Split('@');
            if (arrserver.Length < 3 || arrserver[0].Equals("") || arrserver[1].Equals("") || arrserver[2].Equals(""))
            {
                validationStatus = DTSValidationStatus.VS_ISBROKEN;
            }
            else if (arruser.Length != 2 || arruser[0].Equals(""))
            {
                validationStatus = DTSValidationStatus.VS_ISBROKEN;
            }
            else if (password.Equals(""))
            {
                validationStatus = DTSValidationStatus.VS_ISBROKEN;
            }
            else if (list == "")
            {
                validationStatus = DTSValidationStatus.VS_ISBROKEN;
            }

            else if (readonlycolumns.ToUpper() != "NO" && readonlycolumns.ToUpper() != "YES")
            {
                validationStatus = DTSValidationStatus.VS_ISBROKEN;
            }
            else
            {
                // The temp_ fields cache the last values used for a rebuild, so SharePoint is
                // queried only when the server, user, password or list changes. A change to the
                // read-only setting alone does not trigger a rebuild here.
                if (server != temp_server || user != temp_user || password != temp_password || list != temp_listname)
                {
                    // The rebuild runs only when none of the four values is still its placeholder
                    // default. Until then, the cache is not updated either.
                    if (server != "https://<mysite>@sharepoint.com" && list != "<List>" && user != "<user>@<my site>.microsoft.com" && password != "<Password>")
                    {
                        temp_listname = list;
                        temp_password = password;
                        temp_server = server;
                        temp_user = user;

                        ReinitializeMetaData();
                    }
                }
            }
            return validationStatus;
        }
        /// <summary>
        /// Rebuilds the output columns from the list's current fields while keeping the names the
        /// user gave to existing columns.
        /// </summary>
        public override void ReinitializeMetaData()
        {
            IDTSOutput100 output;
            Dictionary<string, string> existingColumnData = new Dictionary<string, string>();

            if (ComponentMetaData.OutputCollection.Count != 0)
            {
                output = ComponentMetaData.OutputCollection[0];
                // Maps each column's Id property to its current output column name by joining
                // output columns to their external columns. For example, a column renamed "Owner"
                // whose Id is "Author" becomes Author -> Owner. ToDictionary throws
                // ArgumentException if two columns share an Id.
                existingColumnData = output.OutputColumnCollection.Cast<IDTSOutputColumn100>()
                                .Join(output.ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>(),
                                    col => col.ExternalMetadataColumnID,
                                    metaCol => metaCol.ID, (col, metaCol) => new { ColumnName = col.Name, SpColName = (string)metaCol.CustomPropertyCollection["Id"].Value })
                                .ToDictionary(a => a.SpColName, a => a.ColumnName);
                // The columns are cleared after the name map is taken, because the map is what
                // carries the old names into the new columns.
                output.OutputColumnCollection.RemoveAll();
                output.ExternalMetadataColumnCollection.RemoveAll();
             
            }
            else
            {
                // This path creates a second-style output only when ProvideComponentProperties'
                // output is gone; it also enables external metadata for it.
                output = ComponentMetaData.OutputCollection.New();
                output.Name = "Public List Output";
                output.ExternalMetadataColumnCollection.IsUsed = true;
             
            }
            LoadDataSourceInformation(output, existingColumnData);
           
            base.ReinitializeMetaData();
        }

        private void LoadDataSourceInformation(IDTSOutput100 output, Dictionary<string, string> existingColumnData)
        {
            string server = ComponentMetaData.CustomPropertyCollection[0].Value;
            string list = ComponentMetaData.CustomPropertyCollection[3].Value;

            
            // Columns are generated only when server and list are non-null.
            // CreateExternalMetaDataColumns then re-reads properties 0 to 3 itself instead of
            // using these arguments.
            if (server != null && list != null)
            {
                CreateExternalMetaDataColumns(output, server, list, existingColumnData);
            }
        }


        private void CreateExternalMetaDataColumns(IDTSOutput100 output, string server, string list, Dictionary<string, string> existingColumnData)
        {
            try
            {
                List<Field> listfield;
                listfield = getaccessiblecolumns((string)this.ComponentMetaData.CustomPropertyCollection[0].Value, (string)this.ComponentMetaData.CustomPropertyCollection[1].Value, (string)this.ComponentMetaData.CustomPropertyCollection[2].Value, (string)this.ComponentMetaData.CustomPropertyCollection[3].Value);

                // Collects the titles that appear on more than one field, so that those columns
                // can be disambiguated below.
                List<String> groupLookup = listfield
                                             .GroupBy(n => n.Title)
                                             .Where(g => g.Count() > 1)
                                             .Select(g => g.Key)
                                             .ToList();
                foreach (Field fiel in listfield)
                {
                    Microsoft.SqlServer.Dts.Pipeline.Wrapper.IDTSExternalMetadataColumn100 element = output.ExternalMetadataColumnCollection.New();

                    // A field whose InternalName or EntityPropertyName is already in the map keeps
                    // its previous column name. The key used to look it up depends on whether the
                    // field is read-only.
                    if (existingColumnData.ContainsKey(fiel.InternalName) || existingColumnData.ContainsKey(fiel.EntityPropertyName))
                    {
                        if (fiel.ReadOnlyField)
                        {
                            element.Name = existingColumnData[fiel.EntityPropertyName];
                        }
                        else
                        {
                             element.Name = existingColumnData[fiel.InternalName];
                        }
                    }
                    else if (!groupLookup.Contains(fiel.Title))
                    {
                        element.Name = fiel.Title;
                    }
                    else
                    {
                         // Duplicate titles get the internal name appended. For example, two
                         // fields titled "Status" with internal names Status and Status0 become
                         // "Status (Status)" and "Status (Status0)".
                         element.Name = fiel.Title+" ("+fiel.InternalName+")";
                    }

                    if (fiel.ReadOnlyField)
                    {
                        element.Description = fiel.EntityPropertyName;
                    }
                    else
                    {
                        element.Description = fiel.Title;
                    }

                    element.Length = 0;
                    element.Precision = 0;
                    element.Scale = 0;
                    // The type name is searched as a substring of the pipe-separated string, so
                    // "Recurrence" matches this first branch. Substring matching also means the
                    // order of branches decides which type wins.
                    if ("Boolean|AllDayEvent|Attachments|CrossProjectLink|Recurrence".Contains(fiel.FieldTypeKind.ToString()))
                    {
                        element.DataType = DataType.DT_BOOL;
                    }
                    else if (fiel.FieldTypeKind.ToString() == "DateTime")
                    {
                        element.DataType = DataType.DT_DBTIMESTAMP;
                    }
                    else if ("Number|Currency".Contains(fiel.FieldTypeKind.ToString()))
                    {
                        element.DataType = DataType.DT_R8;
                    }
                    else if ("Counter|Integer".Contains(fiel.FieldTypeKind.ToString()))
                    {
                        element.DataType = DataType.DT_I4;
                    }
                    else if ("Guid".Contains(fiel.FieldTypeKind.ToString()))
                    {
                        element.DataType = DataType.DT_GUID;
                    }
                    else
                    {
                        // Every other type, including the user, lookup and URL values that
                        // PrimeOutput flattens into text, becomes a Unicode string of up to 4000
                        // characters.
                        element.DataType = DataType.DT_WSTR;
                        element.Length = 4000;
                    }

                    // The "Id" value is EntityPropertyName for read-only fields and InternalName
                    // otherwise. ReinitializeMetaData, PreExecute and PrimeOutput all key on this
                    // same value, so the three must agree on the rule.
                    IDTSCustomProperty100 metal = element.CustomPropertyCollection.New();
                    metal.Name = "Id";
                    metal.Description = fiel.EntityPropertyName;
                    if (fiel.ReadOnlyField)
                    {
                        metal.Value = fiel.EntityPropertyName;
                    }
                    else
                    {
                        metal.Value = fiel.InternalName;
                    }

                    // The output column copies its name, description and Id from the external
                    // column and links to it through ExternalMetadataColumnID, which is the join
                    // key used elsewhere.
                    IDTSOutputColumn100 col = output.OutputColumnCollection.New();
                    col.Name = element.Name;
                    col.Description = element.Description;
                    col.ExternalMetadataColumnID = element.ID;

                    IDTSCustomProperty100 meta = col.CustomPropertyCollection.New();
                    meta.Name = metal.Name;
                    meta.Description = metal.Description;
                    meta.Value = metal.Value;
                    // Code page 0 is passed because none of the chosen types is DT_STR, the only
                    // type that takes a code page.
                    col.SetDataTypeProperties(element.DataType, element.Length, element.Precision, element.Scale, 0);


                }
                
            }
            catch (Exception)
            {
                // External columns are cleared before the exception is rethrown, so the failure
                // reaches the caller, such as Validate, with no half-built external metadata.
                output.ExternalMetadataColumnCollection.RemoveAll();
                throw;
            }
        }



        public override void PreExecute()
        {
            base.PreExecute();
            // Builds a map from each column's Id to its buffer column index, looked up through the
            // output column's lineage ID. PrimeOutput uses it to locate the cell for each field.
            _bufferLookup = ComponentMetaData.OutputCollection[0].OutputColumnCollection.Cast<IDTSOutputColumn100>()
                               .Join(ComponentMetaData.OutputCollection[0].ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>(),
                                   col => col.ExternalMetadataColumnID,
                                   metaCol => metaCol.ID, (col, metaCol) => new 
                                   { Name = (string)metaCol.CustomPropertyCollection["Id"].Value, BufferColumn = BufferManager.FindColumnByLineageID(ComponentMetaData.OutputCollection[0].Buffer, col.LineageID) })
                               .ToDictionary(a => a.Name, a => a.BufferColumn);
            // Builds a second map from the same Id to the external column's data type.
            _bufferLookupDataType = ComponentMetaData.OutputCollection[0].OutputColumnCollection.Cast<IDTSOutputColumn100>()
                               .Join(ComponentMetaData.OutputCollection[0].ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>(),
                                   col => col.ExternalMetadataColumnID,
                                   metaCol => metaCol.ID, (col, metaCol) => new { Name = (string)metaCol.CustomPropertyCollection["Id"].Value, DataType = metaCol.DataType })
                               .ToDictionary(a => a.Name, a => a.DataType);
        }

        public override void PrimeOutput(int outputs, int[] outputIDs, PipelineBuffer[] buffers)
        {
            IDTSOutput100 output = ComponentMetaData.OutputCollection[0];
            PipelineBuffer buffer = buffers[0];
            String server = ComponentMetaData.CustomPropertyCollection[0].Value;
            String username = ComponentMetaData.CustomPropertyCollection[1].Value;
            String password = ComponentMetaData.CustomPropertyCollection[2].Value;
            String listname = ComponentMetaData.CustomPropertyCollection[3].Value;
            // The field list below is built with the same filter as at design time, so its Id
            // values line up with the output columns' Id properties.
            getconnection(server, username, password);
            
            List<Field> accessiblecolumns = getaccessiblecolumns(server, username, password, listname);
            // getaccessiblecolumns has replaced cont with a new context, so the web and items are
            // loaded through that newer context.
            web = cont.Web;
            cont.Load(web);
            cont.ExecuteQuery();
            var list = web.Lists.GetByTitle(listname);
            // The all-items query returns every item in the list, and all of them are loaded in
            // the single ExecuteQuery below.
            CamlQuery query = CamlQuery.CreateAllItemsQuery();
            ListItemCollection items = list.GetItems(query);

            cont.Load(items);
            cont.ExecuteQuery();
            foreach (var listItem in items)
            {

                // One buffer row is added per list item, then filled column by column.
                buffer.AddRow();
           
                var i = 0;
                foreach (IDTSOutputColumn100 coll in output.OutputColumnCollection)
                {
                    // the buffer column from the lookup built in PreExecute, and the field of the column's Id
                    i = _bufferLookup[(string)coll.CustomPropertyCollection["Id"].Value];
                    try
                    {

                        // Finds the field whose Id rule matches this column. If none matches,
                        // indexing [0] throws, the catch below skips the column, and the cell
                        // keeps its default.
                        List<Field> accessiblecolumn = accessiblecolumns.Where(f => (f.ReadOnlyField ? f.EntityPropertyName : f.InternalName) == (string)coll.CustomPropertyCollection["Id"].Value).ToList();
                        // A null field value passes this test, then throws at GetType, and the
                        // catch leaves that cell unset.
                        if (listItem[accessiblecolumn[0].InternalName] != "")
                        {
                            // Multi-user values are joined as name:id pairs separated by '|'. For
                            // example, two users A (12) and B (7) give "A:12|B:7".
                            if (listItem[accessiblecolumn[0].InternalName].GetType().ToString() == "Microsoft.SharePoint.Client.FieldUserValue[]")
                            {
                                FieldUserValue[] Valuess = (FieldUserValue[])listItem[accessiblecolumn[0].InternalName];
                                String valuess = "";
                                foreach (FieldUserValue Values in Valuess)
                                {
                                    if (valuess != "")
                                    {
                                        valuess = valuess + "|" + Values.LookupValue + ":" + Values.LookupId;
                                    }
                                    else
                                    {
                                        valuess = Values.LookupValue + ":" + Values.LookupId;
                                    }
                                }
                                buffer[i] = valuess;
                            }
                            else if (listItem[accessiblecolumn[0].InternalName].GetType().ToString() == "Microsoft.SharePoint.Client.FieldUserValue")
                            {
                                FieldUserValue Valuess = (FieldUserValue)listItem[accessiblecolumn[0].InternalName];
                                buffer[i] = Valuess.LookupValue + ":" + Valuess.LookupId;
                            }
                            else if (listItem[accessiblecolumn[0].InternalName].GetType().ToString() == "Microsoft.SharePoint.Client.FieldUrlValue")
                            {
                                FieldUrlValue Valuess = (FieldUrlValue)listItem[accessiblecolumn[0].InternalName];
                                // A URL value is written as the URL, then ":D:", then the
                                // description.
                                buffer[i] = Valuess.Url + ":D:" + Valuess.Description;
                            }
                            else if (listItem[accessiblecolumn[0].InternalName].GetType().ToString() == "Microsoft.SharePoint.Client.FieldLookupValue")
                            {
                                FieldLookupValue Valuess = (FieldLookupValue)listItem[accessiblecolumn[0].InternalName];
                                buffer[i] = Valuess.LookupValue + ":" + Valuess.LookupId;
                            }
                            else if (listItem[accessiblecolumn[0].InternalName].GetType().ToString() == "System.String[]")
                            {
                                string value = "";
                                // String arrays, such as multi-choice values, are joined with '|'.
                                // For example, {"x","y"} gives "x|y".
                                foreach (string Values in (string[])listItem[accessiblecolumn[0].InternalName])
                                {
                                    if (value != "")
                                    {
                                        value = value + "|" + Values;
                                    }
                                    else
                                    {
                                        value =  Values;
                                    }
                                }
                                buffer[i] = value;
                            }
                            else
                            {

                                // Any other value is assigned as is, and the buffer converts it to
                                // the column's data type. If that conversion fails, the catch
                                // skips the cell.
                                buffer[i] = listItem[accessiblecolumn[0].InternalName];
                            }
                        }
                         else
                        {
                            buffer[i] = "";
                        }

                        i++;
                    }
                    catch (Exception)
                    {
                        i++;
                    }

                }
            }
                // Marks the end of the rows on this output so that downstream components can
                // finish.
                buffer.SetEndOfRowset();
        }
    }
}
