/*
 * Writes rows from an SSIS data flow into a SharePoint Online list as a pipeline destination
 * component. ProvideComponentProperties creates one input and five custom properties that later
 * code reads by position: server, user, password, list name and operation type. Validate checks
 * those values and, when they change, caches them and reinitializes metadata.
 * CreateExternalMetaDataColumns turns the list's writable fields into external columns that carry
 * the field's internal name. PreExecute maps each internal name to a buffer column, and
 * ProcessInput inserts, updates or deletes one list item per row. Every getconnection call
 * replaces the shared context cont, which all later queries use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using Microsoft.SharePoint.Client;
using System.Security;

namespace SharepointOnlineDestination
{
    [DtsPipelineComponent(DisplayName = "SharepointOnline Destination",
                          ComponentType = ComponentType.DestinationAdapter,
                          IconResource = "SharepointOnlineDestination.Destination16.ico")]
    public partial class SharepointOnlineDestination : PipelineComponent
    {

        /// <summary>
        /// Replaces the shared cont with a new client context for the site URL and attaches
        /// SharePoint Online credentials. No query is executed here; callers run their own
        /// ExecuteQuery round trips on cont afterwards.
        /// </summary>
        public void getconnection(string server, string username, string password)
        {
            cont = new ClientContext(server);
            // The credential type takes the password as a SecureString, so the plain string is
            // copied into one character by character.
            SecureString secpassword = new SecureString();
            foreach (char c in password.ToCharArray())
                secpassword.AppendChar(c);
            cont.Credentials = new SharePointOnlineCredentials(username, secpassword); ;
        }

        /// <summary>
        /// Connects, then makes two round trips: one loads the web and one loads the filtered
        /// fields of the list with the given title. As a side effect it stores that list in
        /// sharepointList.
        /// </summary>
        public List<Field> getaccessiblecolumns(string server, string username, string password, string listname)
        {
            getconnection(server, username, password);
            var oWebsite = cont.Web;

            cont.Load(oWebsite);
            cont.ExecuteQuery();
            sharepointList = oWebsite.Lists.GetByTitle(listname);
            Microsoft.SharePoint.Client.FieldCollection listfields = sharepointList.Fields;
            // Keeps fields that are not hidden, not read-only, not in the _Hidden group and not
            // computed. ID is kept even though it is read-only, so it can be mapped as the key for
            // updates and deletes.
            cont.Load(listfields, fields => fields.Where(field => !(field.Hidden || field.ReadOnlyField || field.Group == "_Hidden" || field.FieldTypeKind == FieldType.Computed) || field.InternalName == "ID"));
            sharepointList.GetRelatedFields();
            cont.ExecuteQuery();

            return listfields.ToList();
        }
        /// <summary>
        /// Runs the same two round trips as getaccessiblecolumns but returns the list itself. After
        /// this call, sList.Fields holds only the filtered fields, and ProcessInput searches them
        /// by internal name.
        /// </summary>
        public List getlist(string server, string username, string password, string listname)
        {
            getconnection(server, username, password);
            var oWebsite = cont.Web;

            cont.Load(oWebsite);
            cont.ExecuteQuery();
            sharepointList = oWebsite.Lists.GetByTitle(listname);
            Microsoft.SharePoint.Client.FieldCollection listfields = sharepointList.Fields;
            cont.Load(listfields, fields => fields.Where(field => !(field.Hidden || field.ReadOnlyField || field.Group == "_Hidden" || field.FieldTypeKind == FieldType.Computed) || field.InternalName == "ID"));
            sharepointList.GetRelatedFields();
            cont.ExecuteQuery();
            return sharepointList;
        }
        /// <summary>
        /// Resets the component to one input and five custom properties. Creation order is a
        /// contract: Validate, ProcessInput and LoadDataSourceInformation read indexes 0 to 4, so
        /// inserting or reordering a property here shifts every reader.
        /// </summary>
        public override void ProvideComponentProperties()
        {
            //Start by clear any custom property
            base.RemoveAllInputsOutputsAndCustomProperties();
            ComponentMetaData.RuntimeConnectionCollection.RemoveAll();

            //Create new Input
            IDTSInput100 input_o = ComponentMetaData.InputCollection.New();
            input_o.Name = "Input";
            // With external metadata turned on, input columns are mapped to columns built from the
            // list's fields rather than only from the upstream columns.
            input_o.ExternalMetadataColumnCollection.IsUsed = true;
            ComponentMetaData.Name = "SharepointOnlineDestination";
            ComponentMetaData.Description = "Destination Component to push data in sharepoint online List";
            ComponentMetaData.ContactInfo = "support@vendor.example";

            //Assign Custom Poperties
            IDTSCustomProperty100 serverURL = ComponentMetaData.CustomPropertyCollection.New();
            serverURL.Name = "Server";
            serverURL.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            serverURL.Description = "name of sharepoimnt server <mysite>.sharepoint.com";
            // These placeholder strings are compared literally in Validate, which skips the
            // metadata refresh while any of them is still unchanged.
            serverURL.Value = "https://<mysite>@sharepoint.com";

            IDTSCustomProperty100 user = ComponentMetaData.CustomPropertyCollection.New();
            user.Name = "User";
            user.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            user.Description = "USER nAME FOR sHAREPOINT ONLINE AUTHENTICATION";
            user.Value = "<user>@<my site>.microsoft.com";

            IDTSCustomProperty100 password = ComponentMetaData.CustomPropertyCollection.New();
            password.Name = "Password";
            password.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            // Marks the password so the package stores it encrypted.
            password.EncryptionRequired = true;
            password.Description = "Password for sharepoint online user";
            password.Value = "<Password>";

            IDTSCustomProperty100 listname = ComponentMetaData.CustomPropertyCollection.New();
            listname.Name = "List name";
            listname.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            listname.Description = "Name of HSraepoint list we need to fetch";
            listname.Value = "<List>";

            IDTSCustomProperty100 operationType = ComponentMetaData.CustomPropertyCollection.New();
            operationType.Name = "OperationType";
            operationType.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            operationType.Description = "Insert-Update || Delete";
            // ProcessInput treats only the text DELETE, in any case, specially; any other value,
            // including this default, behaves as insert-update.
            operationType.Value = "Insert-Update || Delete";

        }

        /// <summary>
        /// Returns broken when a connection property has the wrong shape. Otherwise, if any value
        /// differs from the cached temp_ fields and none is a placeholder, it caches the values and
        /// rebuilds the metadata.
        /// </summary>
        public override DTSValidationStatus Validate()
        {
            DTSValidationStatus results = DTSValidationStatus.VS_ISVALID;



            string server_name = ComponentMetaData.CustomPropertyCollection[0].Value;
            string temp_username = ComponentMetaData.CustomPropertyCollection[1].Value;
            string PASS = ComponentMetaData.CustomPropertyCollection[2].Value;
            string listname = ComponentMetaData.CustomPropertyCollection[3].Value;
            string[] serversplit = server_name.Split('.');
            string[] usernsplit = temp_username.Split('@');
            if (serversplit.Length < 3 || serversplit[0].Equals("") || serversplit[1].Equals("") || serversplit[2].Equals(""))
                results = DTSValidationStatus.VS_ISBROKEN;
            else if (usernsplit.Length != 2 || usernsplit[0].Equals(""))
                results = DTSValidationStatus.VS_ISBROKEN;
            else if (PASS.Equals(""))
                results = DTSValidationStatus.VS_ISBROKEN;
            else if (listname.Equals(""))
                results = DTSValidationStatus.VS_ISBROKEN;
            else if (server_name != temp_server || temp_username != temp_user || PASS != temp_password || listname != temp_listname)
            {
                // The cache is only updated inside this check, so a changed value keeps triggering
                // the check on each Validate until all four properties hold real values.
                if (server_name != "https://<mysite>@sharepoint.com" && listname != "<List>" && temp_username != "<user>@<my site>.microsoft.com" && PASS != "<Password>")
                {
                    // The new values are cached before reinitializing, so a later Validate with
                    // the same values does not rebuild the metadata again.
                    temp_listname = listname;
                    temp_password = PASS;
                    temp_server = server_name;
                    temp_user = temp_username;
                    ReinitializeMetaData();

                }
            }




            return results;
        }

        /// <summary>
        /// Builds two dictionaries keyed by each external column's Id property, which holds the
        /// SharePoint internal name: one maps to the buffer column index, the other to the input
        /// column's data type. The join drops input columns that have no external column mapped.
        /// Two columns with the same internal name would make ToDictionary throw.
        /// </summary>
        public override void PreExecute()
        {
            base.PreExecute();

            var bufferColumns = from col in ComponentMetaData.InputCollection[0].InputColumnCollection.Cast<IDTSInputColumn100>()
                                join metaCol in ComponentMetaData.InputCollection[0].ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>()
                                on col.ExternalMetadataColumnID equals metaCol.ID
                                select new
                                {
                                    Name = (string)metaCol.CustomPropertyCollection["Id"].Value,
                                    BufferColumn = BufferManager.FindColumnByLineageID(ComponentMetaData.InputCollection[0].Buffer, col.LineageID),
                                };

            _bufferLookup = bufferColumns.ToDictionary(a => a.Name, a => a.BufferColumn);

            var bufferColumnsDataType = from col in ComponentMetaData.InputCollection[0].InputColumnCollection.Cast<IDTSInputColumn100>()
                                        join metaCol in ComponentMetaData.InputCollection[0].ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>()
                                        on col.ExternalMetadataColumnID equals metaCol.ID
                                        select new
                                        {
                                            Name = (string)metaCol.CustomPropertyCollection["Id"].Value,
                                            DataType = col.DataType,
                                        };

            _bufferLookupDataType = bufferColumnsDataType.ToDictionary(a => a.Name, a => a.DataType);
        }

        /// <summary>
        /// Before rebuilding, it records each external column's current display name under its
        /// internal name, so names the user changed can be reused when the columns are created
        /// again.
        /// </summary>
        public override void ReinitializeMetaData()
        {
            if (ComponentMetaData.InputCollection.Count > 0)
            {
                var dataFields = from metaCol in ComponentMetaData.InputCollection[0].ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>()
                                 select new
                                 {
                                     ColumnName = metaCol.Name,
                                     SpColName = (string)metaCol.CustomPropertyCollection["Id"].Value
                                 };
                _existingColumnData = dataFields.ToDictionary(a => a.SpColName, a => a.ColumnName);

                OnInputPathAttached(ComponentMetaData.InputCollection[0].ID);
            }
            base.ReinitializeMetaData();
            // Existing Column data can be just recreated in when this is called. 
            // It exists to pull in previously entered alias names in the Input columns.
        }


        /// <summary>
        /// For each buffer, it connects and loads the list with its filtered fields, then loads
        /// every existing item in one query. For each row it fills a new client item, reads the
        /// row's ID if one is mapped, and then inserts, updates or deletes. Each written row costs
        /// its own ExecuteQuery round trip.
        /// </summary>
        public override void ProcessInput(int inputID, PipelineBuffer buffer)
        {

            getconnection(ComponentMetaData.CustomPropertyCollection[0].Value, ComponentMetaData.CustomPropertyCollection[1].Value, ComponentMetaData.CustomPropertyCollection[2].Value);
            Microsoft.SharePoint.Client.List sList = getlist(ComponentMetaData.CustomPropertyCollection[0].Value, ComponentMetaData.CustomPropertyCollection[1].Value, ComponentMetaData.CustomPropertyCollection[2].Value, ComponentMetaData.CustomPropertyCollection[3].Value);

            string opType = ComponentMetaData.CustomPropertyCollection[4].Value;

            // All items are loaded once per buffer so that IDs in the rows can be matched against
            // existing items without a query per row.
            CamlQuery camlQuery = CamlQuery.CreateAllItemsQuery();
            Microsoft.SharePoint.Client.ListItemCollection listItems = null;

            listItems = sList.GetItems(camlQuery);
            cont.Load(listItems);
            cont.ExecuteQuery();
            while (buffer.NextRow())
            {
                ListItemCreationInformation itemCreateInfo = new ListItemCreationInformation();
                // This item holds the row's values. Update is called on it only on the insert
                // path; on the update path its values are copied onto the existing item.
                ListItem oListItem = sList.AddItem(itemCreateInfo);
                int inputcount = ComponentMetaData.InputCollection[0].InputColumnCollection.Count;
                List<IDTSInputColumn100> inputs = (from column in ComponentMetaData.InputCollection[0].InputColumnCollection.Cast<IDTSInputColumn100>()
                                                   orderby column.LineageID ascending
                                                   select column).ToList();
                List<IDTSExternalMetadataColumn100> exinputs = (from column in ComponentMetaData.InputCollection[0].ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>()
                                                                orderby column.ID ascending
                                                                select column).ToList();
                // tempid stays 0 unless the row has a non-null, parsable ID column. Zero selects
                // the insert path, or no action in delete mode.
                int tempid = 0;
                User ownr = null;
                for (int col = 0; col < inputcount; col++)
                {
                    // the buffer column of the input column, from the lookup built in PreExecute
                    int bufferCol = inputs[col].ExternalMetadataColumnID != 0 ? _bufferLookup[(string)exinputs.Single(column => column.ID == inputs[col].ExternalMetadataColumnID).CustomPropertyCollection["Id"].Value] : -1;
                    // Unmapped and null columns are skipped, so a null value never overwrites a
                    // field on update and is simply left unset on insert.
                    if (bufferCol != -1 && !buffer.IsNull(bufferCol) && buffer[bufferCol] != null)
                    {
                        

                            // Description holds the field's internal name, set in
                            // CreateExternalMetaDataColumns, so this matches the list's ID field.
                            // ID is used only as the lookup key and is never written to the item.
                            if (exinputs.Where(column => column.ID == inputs[col].ExternalMetadataColumnID).Single().Description.ToUpper() == "ID")
                            {
                                // For example, "42" gives tempid 42. Text that does not parse
                                // leaves tempid at 0, so the row is treated as having no ID.
                                Int32.TryParse(buffer[bufferCol].ToString(), out tempid);
                            }
                            else if (opType.ToUpper() != "DELETE")
                            {

                            //don't put User type column in internationalised names
                            if (sList.Fields.Where(field => field.InternalName == exinputs.Where(column => column.ID == inputs[col].ExternalMetadataColumnID).Single().Description).Single().TypeAsString == "User"
                                || sList.Fields.Where(field => field.InternalName == exinputs.Where(column => column.ID == inputs[col].ExternalMetadataColumnID).Single().Description).Single().TypeAsString == "UserMulti")
                            {
                                string[] userString = buffer[bufferCol].ToString().Split(':');
                                ownr = cont.Web.EnsureUser(userString[0]);
                                oListItem[exinputs.Where(column => column.ID == inputs[col].ExternalMetadataColumnID).Single().Description] = ownr;
                            }
                            else if (sList.Fields.Where(field => field.InternalName == exinputs.Where(column => column.ID == inputs[col].ExternalMetadataColumnID).Single().Description).Single().TypeAsString.ToUpper() == "URL")
                            {
                                string[] val = buffer[bufferCol].ToString().Split(new string[] { ":D:" }, StringSplitOptions.RemoveEmptyEntries);
                                FieldUrlValue fieldUrlValue = new FieldUrlValue();
                                fieldUrlValue.Url = val[0];
                                fieldUrlValue.Description = val.Length > 1 ? val[1] : null;
                                oListItem[exinputs.Where(column => column.ID == inputs[col].ExternalMetadataColumnID).Single().Description] = fieldUrlValue;
                            }
                            else
                            {
                                // Every other field type receives the buffer value as it is, so
                                // the SSIS type must be one the client library accepts for that
                                // field.
                                oListItem[exinputs.Where(column => column.ID == inputs[col].ExternalMetadataColumnID).Single().Description] = buffer[bufferCol];
                            }
                        }
                    }
                }
                // If tempid matches no loaded item, Single throws and the catch leaves itm null. A
                // non-delete row whose ID is 42 but not found is therefore inserted as a new item.
                ListItem itm = null;
                try
                {
                    if (tempid != 0)
                    {

                        itm = listItems.Where(x => (int)x.FieldValues["ID"] == tempid).Single();
                        itm = listItems.GetById(tempid);
                        cont.ExecuteQuery();

                    }
                }
                catch (Exception)
                {

                }
                // Insert path: the new item is created on the server, with one round trip per row.
                if (itm == null && opType.ToUpper() != "DELETE")
                {
                    oListItem.Update();
                    cont.ExecuteQuery();
                }
                else if (itm != null)
                {
                    // Delete mode only acts on rows whose ID matched an existing item; rows
                    // without a match are ignored.
                    if (opType.ToUpper() == "DELETE")
                    {
                        itm.DeleteObject();
                    }
                    else
                    {

                        // Copies each value this row set on oListItem onto the existing item,
                        // leaving out ID.
                        foreach (var x in oListItem.FieldValues)
                        {
                            if (x.Key != "ID")
                            {
                                if (sList.Fields.Where(field => field.InternalName == x.Key).Single().TypeAsString == "User")
                                {
                                    itm[x.Key] = oListItem[x.Key];
                                }
                                else
                                {
                                    try
                                    {
                                        itm[x.Key] = oListItem[x.Key];
                                    }
                                    catch (Exception)
                                    {
                                        itm[x.Key] = oListItem[x.Key];
                                    }

                                }
                            }
                        }
                        itm.Update();
                    }
                    // A single round trip sends either the delete or the update of the matched
                    // item.
                    cont.ExecuteQuery();
                }









            }

        }
        public override void PostExecute()
        {
            base.PostExecute();
        }



        /// <summary>
        /// Reads the connection properties by position and builds the external columns only when
        /// exactly one input exists and both the URL and the list name are non-null.
        /// existingColumnData carries the display names to reuse.
        /// </summary>
        private void LoadDataSourceInformation(Dictionary<string, string> existingColumnData)
        {
            string sharepointUrl = ComponentMetaData.CustomPropertyCollection[0].Value;
            string username = ComponentMetaData.CustomPropertyCollection[1].Value;
            string password = (string)ComponentMetaData.CustomPropertyCollection[2].Value;
            string listName = ComponentMetaData.CustomPropertyCollection[3].Value;


            if (ComponentMetaData.InputCollection.Count == 1)
            {
                if (sharepointUrl != null && listName != null)
                {
                    IDTSInput100 input = ComponentMetaData.InputCollection[0];
                    CreateExternalMetaDataColumns(input, sharepointUrl, username, password, listName, existingColumnData);
                }
            }
        }

        /// <summary>
        /// input.Description stores the list the columns were last built from. When the list name
        /// differs, the saved display names are cleared because they belong to another list. The
        /// method then fetches the writable fields, names and types one external column per field,
        /// and relinks input columns by name. On any failure it removes every external column and
        /// rethrows, so the input is never left with a partial set.
        /// </summary>
        private void CreateExternalMetaDataColumns(IDTSInput100 input, string sharepointUrl, string username, string password, string listName, Dictionary<string, string> existingField)
        {
            if (input.Description != listName)
            {
                existingField.Clear();
                input.Description = listName;
            }

            

            try
            {
                List<Field> fields = getaccessiblecolumns(sharepointUrl, username, password, listName);

                // Titles shared by more than one field get the internal name appended. For
                // example, two fields titled Status with internal names Status and Status0 become
                // "Status (Status)" and "Status (Status0)".
                var duplicates = from f in fields
                                 group f by f.Title into g
                                 where g.Count() > 1
                                 select g.Key;



                foreach (var field in fields)
                {
                    IDTSExternalMetadataColumn100 metaData = input.ExternalMetadataColumnCollection.New();

                    if (existingField.ContainsKey(field.InternalName))
                    {
                        // append and update data with columnName
                        metaData.Name = existingField[(string)field.InternalName];
                    }
                    else if (!duplicates.Contains(field.Title))
                    {
                        // append with column Name
                        metaData.Name = field.Title;
                    }
                    else
                    {
                        // append with the internal name
                        metaData.Name = field.Title + " (" + field.InternalName + ")";
                    }

                    // ProcessInput relies on Description to find the list field and to detect the
                    // ID column.
                    metaData.Description = field.InternalName;
                    metaData.Length = 0;
                    metaData.Precision = 0;
                    metaData.Scale = 0;


                    // Each type is matched by testing whether the FieldTypeKind name appears in
                    // the separator-joined string. For example, Currency maps to DT_R8 and
                    // Counter, the ID field's type, maps to DT_I4. Text, Choice, Lookup, User and
                    // URL all fall through to DT_WSTR of length 4000.
                    if ("Boolean|AllDayEvent|Attachments|CrossProjectLink|Recurrence".Contains(field.FieldTypeKind.ToString()))
                        metaData.DataType = DataType.DT_BOOL;
                    else if (field.FieldTypeKind.ToString() == "DateTime")
                        metaData.DataType = DataType.DT_DBTIMESTAMP;
                    else if ("Number|Currency".Contains(field.FieldTypeKind.ToString()))
                        metaData.DataType = DataType.DT_R8;
                    else if ("Counter|Integer".Contains(field.FieldTypeKind.ToString()))
                        metaData.DataType = DataType.DT_I4;
                    else if ("Guid".Contains(field.FieldTypeKind.ToString()))
                        metaData.DataType = DataType.DT_GUID;
                    else
                    {
                        metaData.DataType = DataType.DT_WSTR;
                        metaData.Length = 4000;
                    }
                    // The Id property stores the internal name; PreExecute and
                    // ReinitializeMetaData read it as their key.
                    IDTSCustomProperty100 customProperty = metaData.CustomPropertyCollection.New();
                    customProperty.Name = "Id";
                    customProperty.Description = "SharePoint ID";
                    customProperty.Value = (string)field.InternalName;
                    IDTSInputColumn100 col;
                    try
                    {
                        // Prefers an input column with the same name that is linked to an upstream
                        // output column. When there is none, First throws and the fallback takes
                        // the single name match or null. More than one match makes SingleOrDefault
                        // throw, which the outer catch handles by clearing all external columns.
                        col = input.InputColumnCollection.Cast<IDTSInputColumn100>().Where(col1 => col1.Name == metaData.Name && col1.IsAssociatedWithOutputColumn).First();
                    }
                    catch (Exception)
                    {
                        col = input.InputColumnCollection.Cast<IDTSInputColumn100>().Where(col1 => col1.Name == metaData.Name).SingleOrDefault();
                    }
                    if (col != null)
                    {
                        col.ExternalMetadataColumnID = metaData.ID; ;
                    }
                }
            }
            catch (System.Exception)
            {
                // Rolls back all external columns created so far before passing the error on.
                input.ExternalMetadataColumnCollection.RemoveAll();
                throw;
            }
        }
    }
}
