/*
 * Writes data-flow rows into a SharePoint Online list as a pipeline destination, using the
 * SharePoint client object model. At design time, Validate checks the connection properties. When
 * they change to non-placeholder values, it calls ReinitializeMetaData. That saves the current
 * external column names by field internal name and then rebuilds the external metadata columns
 * from the list's visible fields. At run time, PreExecute maps each field's internal name to a
 * buffer column. ProcessInput then reloads the list and all its items, and for each row inserts a
 * new item, or updates or deletes the existing item whose ID the row carries. All server calls go
 * through the shared cont context, which getconnection replaces on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using SqlServer = Microsoft.SqlServer.Dts.Runtime.Wrapper;
using Microsoft.SharePoint.Client;
using System.Security;

namespace SharepointOnlineDestination
{
    [DtsPipelineComponent(

       DisplayName = "SharepointOnline Destination",
       ComponentType = ComponentType.DestinationAdapter,
       IconResource = "SharepointOnlineDestination.Destination16.ico")]
    public class SharepointOnlineDestination : PipelineComponent
    {
        #region global declaration
        int[] cols;
        string[] colname;
        /// <summary>
        /// Set by getaccessiblecolumns and getlist to the list fetched by title. Its Fields
        /// collection holds only the filtered fields those methods load.
        /// </summary>
        public Microsoft.SharePoint.Client.List sharepointList { get; set; }
        /// <summary>
        /// Client context for the current site. getconnection creates a new one on every call.
        /// Requests queued with Load or AddItem reach the server only when ExecuteQuery runs on it.
        /// </summary>
        ClientContext cont;
        Web web;
        /// <summary>
        /// Maps a field's internal name to the external metadata column name already in use.
        /// Columns renamed in the designer keep their names when the columns are rebuilt.
        /// </summary>
        public Dictionary<string, string> _existingColumnData { get; set; }
        /// <summary>
        /// These four hold the property values for which Validate last rebuilt the metadata.
        /// Comparing against them stops a server reload on every validation. Because they live only
        /// in memory, a new component instance reloads once.
        /// </summary>
        string temp_server = "";
        string temp_user = "";
        string temp_password = "";
        string temp_listname = "";
        /// <summary>
        /// Internal field name to buffer column index, built in PreExecute and read per row in
        /// ProcessInput.
        /// </summary>
        public Dictionary<string, int> _bufferLookup { get; set; }            
        /// <summary>
        /// Internal field name to the input column's pipeline data type, built alongside
        /// _bufferLookup in PreExecute.
        /// </summary>
        public Dictionary<string, DataType> _bufferLookupDataType { get; set; }            
        #endregion

        #region getconnection
        /// <summary>
        /// Only builds the context and credentials. No request is sent here, so bad credentials
        /// surface at the caller's first ExecuteQuery.
        /// </summary>
        public void getconnection(string server, string username, string password)
        {
            cont = new ClientContext(server);
            SecureString securePassword = new System.Security.SecureString();

            // SharePointOnlineCredentials takes a SecureString, so the plain password is copied
            // into one character by character.
            foreach (char c in password.ToCharArray())
            {
                securePassword.AppendChar(c);
            }
            cont.Credentials = new SharePointOnlineCredentials(username, securePassword
                    );
        }
        #endregion


        #region getaccessiblecolumns
        /// <summary>
        /// Connects and returns the list's writable fields. Two round trips are needed: the web
        /// must be loaded before the list can be fetched by title and its filtered fields loaded.
        /// </summary>
        public List<Microsoft.SharePoint.Client.Field> getaccessiblecolumns(string server, string username, string password, string listname)
        {
            getconnection(server, username, password);
            Web web = cont.Web;
            cont.Load(web);
            cont.ExecuteQuery();
            sharepointList = web.Lists.GetByTitle(listname);
            FieldCollection listfields = sharepointList.Fields;
            // Keeps fields that are not hidden, not read-only, not in the _Hidden group and not
            // attachments. ID is kept even though it is read-only, so rows can carry the ID of an
            // item to update or delete.
            cont.Load(listfields, fields => fields.Where(
                            field => !(field.Hidden || field.ReadOnlyField || field.Group == "_Hidden"
                            || field.FieldTypeKind == FieldType.Attachments) || field.InternalName == "ID"
                    ));

            sharepointList.GetRelatedFields();
            // Runs the filtered field load. The returned collection contains only fields that
            // passed the filter.
            cont.ExecuteQuery();
            return listfields.ToList();
        }
        #endregion

        #region getlist
        /// <summary>
        /// Same queries as getaccessiblecolumns, but returns the list itself. ProcessInput uses it
        /// to create items and to look up field types by internal name.
        /// </summary>
        public Microsoft.SharePoint.Client.List getlist(string server, string username, string password, string listname)
        {
            getconnection(server, username, password);
            Web web = cont.Web;
            cont.Load(web);
            cont.ExecuteQuery();
            sharepointList = web.Lists.GetByTitle(listname);
            FieldCollection listfields = sharepointList.Fields;
            cont.Load(listfields, fields => fields.Where(
                            field => !(field.Hidden || field.ReadOnlyField || field.Group == "_Hidden"
                            || field.FieldTypeKind == FieldType.Attachments) || field.InternalName == "ID"
                    ));

            sharepointList.GetRelatedFields();
            cont.ExecuteQuery();

            return sharepointList;
        }
        #endregion

        #region "Component Methods"
        /// <summary>
        /// Resets the component to one input that uses external metadata, plus five custom
        /// properties. Validate, LoadDataSourceInformation and ProcessInput read these properties
        /// by index 0 to 4, so their creation order must not change.
        /// </summary>
        public override void ProvideComponentProperties()
        {
            #region ResetComponent
            /// <summary>
            /// Called when the component is added to the data flow task.  Use this method to do any initial maintenance on the component.
            /// </summary>
            RemoveAllInputsOutputsAndCustomProperties();

            ComponentMetaData.RuntimeConnectionCollection.RemoveAll();

            IDTSInput100 input = ComponentMetaData.InputCollection.New();
            input.Name = "Input";   // just a default
            // Turns on external metadata so input columns are mapped to columns generated from the
            // list's fields rather than used directly.
            input.ExternalMetadataColumnCollection.IsUsed = true;   // we use metadata columns

            #endregion

            #region SetComponentProperties
            ComponentMetaData.Name = "SharepointOnlineDestination";
            ComponentMetaData.Description = "Destination Component to push data in sharepoint online List";
            ComponentMetaData.ContactInfo = "contact@vendor.example";


            // This placeholder value is compared verbatim in Validate to decide whether to contact
            // the server, so changing it here means changing it there too.
            IDTSCustomProperty100 prop = ComponentMetaData.CustomPropertyCollection.New();
            prop.Name = "Server";
            prop.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            prop.Description = "name of sharepoimnt server <mysite>.sharepoint.com";
            prop.Value = "https://<mysite>@sharepoint.com";

            IDTSCustomProperty100 prop1 = ComponentMetaData.CustomPropertyCollection.New();
            prop1.Name = "User";
            prop1.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            prop1.Description = "USER nAME FOR sHAREPOINT ONLINE AUTHENTICATION";
            prop1.Value = "<user>@<my site>.microsoft.com";

            IDTSCustomProperty100 prop2 = ComponentMetaData.CustomPropertyCollection.New();
            prop2.Name = "Password";
            prop2.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            // Asks the package to store the password value encrypted.
            prop2.EncryptionRequired = true;
            prop2.Description = "Password for sharepoint online user";
            prop2.Value = "<Password>";


            IDTSCustomProperty100 prop3 = ComponentMetaData.CustomPropertyCollection.New();
            prop3.Name = "List name";
            prop3.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            prop3.Description = "Name of HSraepoint list we need to fetch";
            prop3.Value = "<List>";


            // ProcessInput compares this value case-insensitively with DELETE. Any other value,
            // including the default text, means insert-or-update.
            IDTSCustomProperty100 prop4 = ComponentMetaData.CustomPropertyCollection.New();
            prop4.Name = "OperationType";
            prop4.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            prop4.Description = "Insert-Update || Delete";
            prop4.Value = "Insert-Update || Delete";
            #endregion

        }

        public override DTSValidationStatus Validate()
        {
            DTSValidationStatus status = DTSValidationStatus.VS_ISVALID;

            string servername = ComponentMetaData.CustomPropertyCollection[0].Value;
            string usern = ComponentMetaData.CustomPropertyCollection[1].Value;
            string passw = ComponentMetaData.CustomPropertyCollection[2].Value;
            string listName = ComponentMetaData.CustomPropertyCollection[3].Value;
            string[] serversplit = servername.Split('.');
            // The user name must split on @ into exactly two parts, with a non-empty name and a
            // domain containing ".com".
            string[] usernsplit = usern.Split('@');

            if (serversplit.Length < 3 || (serversplit[0].Equals("")) || (!serversplit[1].ToLower().Equals("sharepoint")) || (!serversplit[2].ToLower().Contains("com")))
            { status = DTSValidationStatus.VS_ISBROKEN; }
            else if (usernsplit.Length != 2 || (usernsplit[0].Equals("")) || (!usernsplit[1].ToLower().Contains(".com")))
            { status = DTSValidationStatus.VS_ISBROKEN; }
            else if (passw.Equals(""))
            { status = DTSValidationStatus.VS_ISBROKEN; }
            else if (listName.Equals(""))
            { status = DTSValidationStatus.VS_ISBROKEN; }
            else
            {
                // Rebuilds metadata only when some property differs from the values of the last
                // rebuild.
                if (servername != temp_server || usern != temp_user || passw != temp_password || listName != temp_listname)
                {
                    // Skips the rebuild while any property still equals its placeholder, because a
                    // rebuild connects to SharePoint during validation.
                    if (servername != "https://<mysite>@sharepoint.com" && listName != "<List>" && usern != @"<user>@<my site>.microsoft.com" && passw != @"<Password>")
                    {
                        temp_listname = listName;
                        temp_password = passw;
                        temp_server = servername;
                        temp_user = usern;
                        //Coludnt figure out the proper way to force a recon of the metadata but this seemed to work.
                        this.ReinitializeMetaData();
                    }
                }
            }


            return status;
        }

        /// <summary>
        /// Marks every upstream column as read-only input so all of them become input columns. It
        /// then discards the external columns and rebuilds them from the list, reusing names saved
        /// in _existingColumnData.
        /// </summary>
        public override void OnInputPathAttached(int inputID)
        {
            IDTSInput100 input = ComponentMetaData.InputCollection.GetObjectByID(inputID);



            IDTSVirtualInput100 dtsVirtualInput = input.GetVirtualInput();

            foreach (IDTSVirtualInputColumn100 vColumn in dtsVirtualInput.VirtualInputColumnCollection)
            {
                // For each column, set the usage type to DT_READONLY
                SetUsageType(inputID, dtsVirtualInput, vColumn.LineageID, DTSUsageType.UT_READONLY);
            }
            // Cleared first so the rebuild does not append a second set of external columns.
            input.ExternalMetadataColumnCollection.RemoveAll();
            if (_existingColumnData == null)
                _existingColumnData = new Dictionary<string, string>();

            LoadDataSourceInformation(_existingColumnData);
        }
        /// <summary>
        /// Joins input columns with external columns on ExternalMetadataColumnID, so unmapped input
        /// columns drop out. Each mapped column is keyed by the internal field name in its Id
        /// property.
        /// </summary>
        public override void PreExecute()
        {
            base.PreExecute();
            var inputColumns =
              from col in ComponentMetaData.InputCollection[0].InputColumnCollection.Cast<IDTSInputColumn100>()
              join metaCol in ComponentMetaData.InputCollection[0].ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>()
              on col.ExternalMetadataColumnID equals metaCol.ID
              select new
              {
                  // The Id custom property holds the field's internal name, set in
                  // CreateExternalMetaDataColumns.
                  Name = (string)metaCol.CustomPropertyCollection["Id"].Value,
                  BufferColumn = BufferManager.FindColumnByLineageID(ComponentMetaData.InputCollection[0].Buffer, col.LineageID)
              };

            _bufferLookup = inputColumns.ToDictionary(a => a.Name, a => a.BufferColumn);

            //this bit stores the datatypes for each of the input columns, for use later in ProcessInput.
            var inputColumnsDataTypes =
              from col in ComponentMetaData.InputCollection[0].InputColumnCollection.Cast<IDTSInputColumn100>()
              join metaCol in ComponentMetaData.InputCollection[0].ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>()
              on col.ExternalMetadataColumnID equals metaCol.ID
              select new
              {
                  Name = (string)metaCol.CustomPropertyCollection["Id"].Value,
                  DataType = col.DataType
              };

            _bufferLookupDataType = inputColumnsDataTypes.ToDictionary(a => a.Name, a => a.DataType);
        }

        /// <summary>
        /// Saves the current external column names before OnInputPathAttached erases and rebuilds
        /// them, then lets the base class finish.
        /// </summary>
        public override void ReinitializeMetaData()
        {

            if (ComponentMetaData.InputCollection.Count > 0)
            {
                IDTSInput100 input = ComponentMetaData.InputCollection[0];

                var metaDataInput = (from columns in input.ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>()
                                     let columnName = columns.Name
                                     select new
                                     {
                                         SpColName = (string)columns.CustomPropertyCollection["Id"].Value,
                                         ColumnName = columnName
                                     });

                // Keyed by internal field name, so a rebuilt column for the same field takes back
                // its earlier name.
                _existingColumnData = metaDataInput.ToDictionary(a => a.SpColName, a => a.ColumnName);

                OnInputPathAttached(ComponentMetaData.InputCollection[0].ID);

            }
            base.ReinitializeMetaData();

        }


        /// <summary>
        /// The ProcessInput method is called when the data source adapter has data for your component to process.
        /// </summary>
        /// <param name="inputID">Identifies which input in the component is getting data.</param>
        /// <param name="buffer">Group of records (rows) with the same metadata; contains the actual data itself.</param>
        /// 
        public override void ProcessInput(int inputID, PipelineBuffer buffer)
        {
            // getlist connects again, so the context used for the rest of this method is the one
            // getlist creates.
            getconnection(ComponentMetaData.CustomPropertyCollection[0].Value, ComponentMetaData.CustomPropertyCollection[1].Value, ComponentMetaData.CustomPropertyCollection[2].Value);
            Microsoft.SharePoint.Client.List lst = getlist(ComponentMetaData.CustomPropertyCollection[0].Value, ComponentMetaData.CustomPropertyCollection[1].Value, ComponentMetaData.CustomPropertyCollection[2].Value, ComponentMetaData.CustomPropertyCollection[3].Value);
            string operationType = ComponentMetaData.CustomPropertyCollection[4].Value;


            // Loads every item of the list in one round trip, so rows can be matched to existing
            // items by ID in memory.
            CamlQuery camlQuery = CamlQuery.CreateAllItemsQuery();
            ListItemCollection camlitems = null;

            

            camlitems = lst.GetItems(camlQuery);
            cont.Load(camlitems);
            cont.ExecuteQuery();

            while (buffer.NextRow())
            {
                // newItem collects the row's values. For a new row it is saved; for an existing
                // item its FieldValues are copied onto that item.
                ListItemCreationInformation itemCreateInfo = new ListItemCreationInformation();
                Microsoft.SharePoint.Client.ListItem newItem = lst.AddItem(itemCreateInfo);

                // The mapping between input and external columns is rebuilt for every row from the
                // component metadata.
                int inputColumns = ComponentMetaData.InputCollection[0].InputColumnCollection.Count;

                #region using external mata data to map inputs
                //order input column by LineageID
                var orderedInputs = from column in ComponentMetaData.InputCollection[0].InputColumnCollection.Cast<IDTSInputColumn100>()
                                 orderby column.LineageID
                                 select column;

                //order external input column by ID
                var orderedExternalInputs = from column in ComponentMetaData.InputCollection[0].ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>()
                                orderby column.ID
                                select column;

                var inputs = orderedInputs.ToList();

                var exinputs = orderedExternalInputs.ToList();

                // Stays 0 unless the row has a parsable ID value. A row with ID 0 is treated as
                // new.
                var tempid = 0;

                Microsoft.SharePoint.Client.User newUser = null;

                Microsoft.SharePoint.Client.ListItem listItem=null;

                for (int col = 0; col < inputColumns; col++)
                {
                    // the buffer column of the input column, from the lookup built in PreExecute
                    int bufferCol = inputs[col].ExternalMetadataColumnID != 0 ? _bufferLookup[(string)exinputs.Single(column => column.ID == inputs[col].ExternalMetadataColumnID).CustomPropertyCollection["Id"].Value] : -1;
                    // Null cells are skipped, so a null never clears a field on an existing item.
                    if (bufferCol != -1 && !buffer.IsNull(bufferCol))
                    {
                        if (inputs[col].ExternalMetadataColumnID != 0 && buffer[bufferCol] != null)
                        {
                            // The column mapped to the field whose internal name is ID supplies
                            // the target item. TryParse yields 0 on non-numeric text, so such a
                            // row is handled as new.
                            if (exinputs.Single(column => column.ID == inputs[col].ExternalMetadataColumnID).Description.ToUpper() == "ID")
                            {
                                int.TryParse(buffer[bufferCol].ToString(), out tempid);
                            }
                            else if (operationType.ToUpper() == "DELETE")
                            {
                                // A delete needs only the ID, so every other column is ignored.
                                continue;
                            }
                            else if (lst.Fields.Where(field => field.InternalName == (exinputs.Single(column => column.ID == inputs[col].ExternalMetadataColumnID).Description)).Single().TypeAsString == "User"
                                || lst.Fields.Where(field => field.InternalName == (exinputs.Single(column => column.ID == inputs[col].ExternalMetadataColumnID).Description)).Single().TypeAsString == "UserMulti")
                            {

                                // Only the part before the first colon is resolved as a login. For
                                // example, "login:extra" resolves "login". Both User and UserMulti
                                // fields receive a single user.
                                var userString= buffer[bufferCol].ToString().Split(':');

                                newUser = cont.Web.EnsureUser(userString[0]);

                                newItem[exinputs.Where(column => column.ID == inputs[col].ExternalMetadataColumnID).Single().Description] = newUser;
                                
                            }
                            else if (lst.Fields.Where(field => field.InternalName == (exinputs.Single(column => column.ID == inputs[col].ExternalMetadataColumnID).Description)).Single().TypeAsString.ToUpper() == "URL")
                            {
                                var urlString = buffer[bufferCol].ToString().Split(new string[] { ":D:" }, StringSplitOptions.RemoveEmptyEntries);

                                var urlobj = new FieldUrlValue();

                                urlobj.Url = urlString[0];

                                urlobj.Description = urlString.Length > 1 ? urlString[1] : null;

                                newItem[exinputs.Where(column => column.ID == inputs[col].ExternalMetadataColumnID).Single().Description] = urlobj;
                            }
                            else
                            {
                                // Other field types take the buffer value as is.
                                newItem[exinputs.Where(column => column.ID == inputs[col].ExternalMetadataColumnID).Single().Description] = buffer[bufferCol];
                            }
                        }
                    }
                }

               
                // Single throws when no loaded item has this ID. The catch leaves listItem null,
                // so the row falls through to an insert, or to nothing when deleting.
                try
                {
                    if (tempid != 0)
                    {
                        listItem = camlitems.Where(x => (int)(x.FieldValues["ID"]) == tempid).Single();
                        listItem = camlitems.GetById(tempid);                        
                        cont.ExecuteQuery();
                    }
                }
                catch (Exception ex) { }
                

                // A new item is saved with its own round trip per row. A delete whose ID matches
                // no item changes nothing.
                if (listItem == null && operationType.ToUpper() != "DELETE")
                {
                    newItem.Update();
                    cont.ExecuteQuery();
                }
                else if (listItem != null)
                {
                    if (operationType.ToUpper() == "DELETE")
                    {
                        listItem.DeleteObject();
                    }
                    else
                    {
                        // Copies every value set on newItem except ID onto the existing item.
                        // Fields skipped for null cells keep their current values.
                        foreach (var x in newItem.FieldValues)
                        {
                            if (x.Key != "ID")
                            {
                                if (lst.Fields.Where(field => field.InternalName == x.Key).Single().TypeAsString == "User")
                                {
                                    listItem[x.Key] = newItem[x.Key];
                                }
                                else
                                {
                                    try
                                    {
                                        listItem[x.Key] = newItem[x.Key];
                                    }
                                    catch (Exception) { listItem[x.Key] = newItem[x.Key]; }
                                }
                            }
                        }
                        // Queues the update; the ExecuteQuery below sends it, or the delete, one
                        // round trip per row.
                        listItem.Update();
                    }
                    cont.ExecuteQuery();
                }
                #endregion
            }
        }

        /// <summary>
        /// Called after the ProcessInput method.
        /// </summary>
        public override void PostExecute()
        {
            // Nothing to release; the context stays in the cont field.
            base.PostExecute();
        }
        #endregion

        #region "private methods"
        /// <summary>
        /// Reads the connection properties by index and rebuilds external columns only when the
        /// component has exactly one input.
        /// </summary>
        private void LoadDataSourceInformation(Dictionary<string, string> existingColumnData)
        {

            string sharepointServer = ComponentMetaData.CustomPropertyCollection[0].Value;
            string sharepointUser = ComponentMetaData.CustomPropertyCollection[1].Value;
            string sharepointUserPassword = ComponentMetaData.CustomPropertyCollection[2].Value;
            string sharepointListName = ComponentMetaData.CustomPropertyCollection[3].Value;

            // Getting input.
            if (ComponentMetaData.InputCollection.Count == 1)
            {
                IDTSInput100 input = ComponentMetaData.InputCollection[0];

                if (sharepointServer != null && sharepointListName != null)
                {
                    // create external metadata columns.
                    CreateExternalMetaDataColumns(input, sharepointServer, sharepointUser, sharepointUserPassword, sharepointListName, existingColumnData);

                }
            }

        }

        /// <summary>
        /// Creates one external metadata column per writable list field and links input columns
        /// with matching names. input.Description remembers which list the columns came from.
        /// </summary>
        private void CreateExternalMetaDataColumns(IDTSInput100 input, string sharepointUrl, string username, string password, string listName, Dictionary<string, string> existingField)
        {
            // When the list changes, saved names belong to another list's fields, so they are
            // dropped.
            if (input.Description != listName)
            {
                existingField.Clear();
                input.Description = listName;
            }
            try
            {
                var list = getaccessiblecolumns(sharepointUrl, username, password, listName);
                // Titles shared by more than one field. Such fields get names qualified by
                // internal name.
                var dupes = list.GroupBy(n => n.Title).Where(g => g.Count() > 1).Select(g => g.Key);

                foreach (var field in list)
                {
                    IDTSExternalMetadataColumn100 inputExternal = input.ExternalMetadataColumnCollection.New();
                    // Name choice example: two fields titled Status with internal names Status and
                    // Status0 become "Status (Status)" and "Status (Status0)", unless a saved name
                    // exists for them.
                    if (existingField.ContainsKey(field.InternalName))
                        inputExternal.Name = existingField[field.InternalName];
                    else if (!dupes.Contains(field.Title))
                        inputExternal.Name = field.Title;
                    else
                        inputExternal.Name = field.Title + " (" + field.InternalName + ")";
                    // Description carries the internal name, which ProcessInput uses as the key
                    // when setting item fields.
                    inputExternal.Description = field.InternalName;

                    inputExternal.Length = 0;
                    inputExternal.Precision = 0;
                    inputExternal.Scale = 0;

                       
                    // Matches by substring of a pipe-joined list of type names, so the field kind
                    // name must appear inside the string.
                    if ("Boolean|AllDayEvent|Attachments|CrossProjectLink|Recurrence".Contains(field.FieldTypeKind.ToString()))
                    {
                        inputExternal.DataType = DataType.DT_BOOL;
                    }
                    else if (field.FieldTypeKind.ToString() == "DateTime")
                    {
                        inputExternal.DataType = DataType.DT_DBTIMESTAMP;
                    }
                    else if ("Number|Currency".Contains(field.FieldTypeKind.ToString()))
                    {
                        inputExternal.DataType = DataType.DT_R8;
                    }
                    else if ("Counter|Integer".Contains(field.FieldTypeKind.ToString()))
                    {
                        inputExternal.DataType = DataType.DT_I4;
                    }
                    else if ("Guid".Contains(field.FieldTypeKind.ToString()))
                    {
                        inputExternal.DataType = DataType.DT_GUID;
                    }
                    else
                    {
                        // Any other field type is exposed as a Unicode string of up to 4000
                        // characters.
                        inputExternal.DataType = DataType.DT_WSTR;
                        inputExternal.Length = 4000;
                    }

                    // Id is the key used by PreExecute and ReinitializeMetaData to match columns
                    // to fields.
                    IDTSCustomProperty100 idCol = inputExternal.CustomPropertyCollection.New();
                    idCol.Name = "Id";
                    idCol.Description = "SharePoint ID";
                    idCol.Value = field.InternalName;

                    // we need to be able to map the Id to the input column, so create a custom property that has this external column's ID
                    // then we can look the input column up and set its ExternalMetadataColumnID

                    IDTSInputColumn100 inputColumn;
                    // Prefers a same-named input column linked to an upstream output column. First
                    // throws when there is none, and the catch falls back to any input column with
                    // that name.
                    try
                    {
                        inputColumn = input.InputColumnCollection.Cast<IDTSInputColumn100>().Where(col => col.Name == inputExternal.Name && col.IsAssociatedWithOutputColumn).First();
                    }
                    catch (Exception)
                    {
                        inputColumn = input.InputColumnCollection.Cast<IDTSInputColumn100>().Where(col => col.Name == inputExternal.Name).SingleOrDefault();
                    }

                    // External columns without a same-named input column stay unmapped and receive
                    // no data.
                    if (inputColumn != null)
                    {
                        inputColumn.ExternalMetadataColumnID = inputExternal.ID;
                    }
                }
            }
            catch (Exception)
            {
                // On any failure no partial column set is left behind; the error is then rethrown
                // to the caller.
                input.ExternalMetadataColumnCollection.RemoveAll();
                throw;
            }
        }
    }
    #endregion
}
