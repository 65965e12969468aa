/*
 * Renders, for one record of the MigratedWorkflowInfo list, an HTML report of three sections:
 * workflow information, the tasks that belong to that workflow run, and its workflow history
 * entries. OnLoad calls DisplayWorkflowInfo, which reads the record named by the ID query string,
 * resolves the task and history lists from the TSK and HST query strings or default titles, and
 * joins the output of three builders in display order. The task and history grids share
 * CreateDataGridOnPage for the header row and AddRowInTasksDataGrid for data rows, which
 * HTML-encodes every cell. An exception raised while building the report is caught and shown,
 * encoded, in place of the tables.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;

namespace fenlaRix.WFHistory
{
    public class HistoryPage : System.Web.UI.Page
    {
        /// <summary>
        /// Receives the finished report through InnerHtml, so the markup is not encoded here and
        /// every value has to be encoded by the builders before it gets this far.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlGenericControl lblHistory;

        //to assign sharepoint master page to application pages instead of asp.net site.master.
        protected override void OnPreInit(EventArgs e)
        {
            // The master page can only be set during PreInit; ASP.NET throws if MasterPageFile is
            // changed later in the page life cycle.
            this.MasterPageFile = SPContext.Current.Web.MasterUrl;
            base.OnPreInit(e);
        }
        //Will be executed when when "History Button" is clicked
        //Now showing three tables containing : 1. Workflow Info 2.Tasks for that workflow 3.Workflow History
        protected override void OnLoad(EventArgs e)
        {
            // DisplayWorkflowInfo never throws to this point, because it returns either the report
            // or an encoded error text.
            lblHistory.InnerHtml = DisplayWorkflowInfo().ToString();
            base.OnLoad(e);
        }

        //Creating Outer table containing
        //1. Workflow Info 2.Tasks 3.Workflow History
        private StringBuilder DisplayWorkflowInfo()
        {
            try
            {
                StringBuilder builderOuterTable = new StringBuilder();
                SPWeb web = SPContext.Current.Web;
                // Turned back off just before the successful return; the catch below returns
                // without resetting it.
                web.AllowUnsafeUpdates = true;

                //Passed from "EventHandler" from Query String
                SPList migratedWorkflowInfoList = web.Lists["MigratedWorkflowInfo"];
                // A missing ID becomes 0 through Convert.ToInt32, and a non-numeric ID throws a
                // FormatException; either way, any failure ends in the catch and shows the error
                // text.
                SPListItem listItem = migratedWorkflowInfoList.GetItemById(Convert.ToInt32(this.Context.Request.QueryString["ID"])); //ID is Item ID not workflow ID
                SPList taskList = null;
                SPList historyList = null;
                // Each column is read with ToString, so an empty column on the record (a null
                // value) throws and the whole page shows the error text instead of the report.
                var wfListID = listItem["WorkflowListID"].ToString();
                var wfItemID = listItem["WorkflowItemID"].ToString(); //item uder which workflow is running
                var wfAuthor = listItem["WorkflowAuthor"].ToString();
                var wfCreationDate = listItem["WorkflowCreationDate"].ToString();
                var wfLastRunTime = listItem["WorkflowLastRun"].ToString();
                var wfStatus = listItem["WorkflowStatus"].ToString();
                var workflowName = listItem["WorkflowName"].ToString();
                // itemName and listName are later split on commas and only the trimmed text after
                // the first comma is compared, so these columns are expected to hold two
                // comma-separated parts.
                var itemName = listItem["WorkflowItemName"].ToString();
                var listName = listItem["WorkflowListName"].ToString();

                try
                {
                    // If TSK is absent the null query value throws on ToString, and an unknown
                    // list title throws in the indexer; both fall back to the list titled "Tasks".
                    taskList = web.Lists[this.Context.Request.QueryString["TSK"].ToString()];
                }
                catch
                {
                    taskList = web.Lists["Tasks"];
                }

                try
                {
                    // Same fallback pattern as the task list: a missing or unknown HST value
                    // selects the list titled "Workflow History".
                    historyList = web.Lists[this.Context.Request.QueryString["HST"].ToString()];
                }
                catch
                {
                    historyList = web.Lists["Workflow History"];
                }

                // WF has no fallback, so a request without it ends in the outer catch; the value
                // is matched by substring against task workflow names and by equality against
                // association names.
                string workflowID = this.Context.Request.QueryString["WF"].ToString();
                // Order matters: DisplayItemWFInfo also writes the Tasks heading, so the task grid
                // appended next appears under it, followed by the history section.
                builderOuterTable.Append(DisplayItemWFInfo(web, wfListID, wfItemID, wfAuthor, wfCreationDate, wfLastRunTime, wfStatus)); //method to construct worklow info table
                builderOuterTable.Append(DisplayItemTaskInfo(web, wfItemID, taskList, workflowID, itemName, listName)); //method to construct tasks table
                builderOuterTable.Append(DisplayItemWorkflowHistory(web, wfListID, wfItemID, historyList, workflowID)); //method to construct Workflow History table

                web.AllowUnsafeUpdates = false;
                return builderOuterTable;
            }
            catch (Exception ex)
            {
                return new StringBuilder(HttpUtility.HtmlEncode(ex.Message + " - " + ex.StackTrace));
            }
        }

        //Constructing Workflow Info table
        private StringBuilder DisplayItemWFInfo(SPWeb web, string listID, string itemID, string wfAuthor, string wfCreationDate, string wfLastRunTime, string wfStatus)
        {
            // listID must be a GUID string taken from the record's WorkflowListID column; anything
            // else throws a FormatException, which reaches the caller's catch.
            SPList workFlowItemList = web.Lists[new Guid(listID)];
            SPListItem workFlowItem = workFlowItemList.GetItemById(Convert.ToInt32(itemID));

            StringBuilder builderWFInfo = new StringBuilder();

           
            builderWFInfo.Append("<table width='100%' cellspacing='0' cellpadding='0' border='0' style='padding-top:2px'><tbody>"
                + "<tr><td valign='top' colspan='2' class='ms-linksectionheader' style='padding: 4px;'>Workflow Information</td></tr>"
                + "</tbody></table>");
            // Every value is HTML-encoded; the item name shown comes from the live list item, not
            // from the WorkflowItemName column of the record.
            builderWFInfo.Append("<table id='wfInfoData'>" //to show workflow information(history of last run)
                + "<tr><td><label ID='Lbl_initiator' style='color:#525252;font-family:Tahoma;font-size:8pt;font-weight:Bold'>Initiator: </label></td>"
                + "<td style='width:180px'><label ID='Lbl_initiatorValue' style='color:#525252;font-family:Tahoma;font-size:8pt;'>"
                + HttpUtility.HtmlEncode(wfAuthor)
                + "</label></td>"
                + "<td><label ID='Lbl_item' style='color:#525252;font-family:Tahoma;font-size:8pt;font-weight:Bold' >Item:</label></td>"
                + "<td><label ID='Lbl_itemValue' style='color:#525252;font-family:Tahoma;font-size:8pt' >"                
                + HttpUtility.HtmlEncode(workFlowItem.Name)
                + "</label></td></tr>"
                + "<tr><td><label ID='Lbl_started' style='color:#525252;font-family:Tahoma;font-size:8pt;font-weight:Bold' >Started:</label></td>"
                + "<td style='width:180px'><label ID='Lbl_startedValue' style='color:#525252;font-family:Tahoma;font-size:8pt; width:180px'>"
                + HttpUtility.HtmlEncode(wfCreationDate)
                + "</label></td>"
                + "<td><label ID='Lbl_status' style='color:#525252;font-family:Tahoma;font-size:8pt;font-weight:Bold' >Status:</label></td>"
                + "<td><label ID='Lbl_statusValue' style='color:#525252;font-family:Tahoma;font-size:8pt' >"                
                + HttpUtility.HtmlEncode(wfStatus)
                + "</label></td></tr>"               
                + "<tr><td><label ID='Lbl_lastRun' style='color:#525252;font-family:Tahoma;font-size:8pt;font-weight:Bold' >Last Run:</label></td>"
                + "<td style='width:180px'><label ID='Lbl_lastRunValue' style='color:#525252;font-family:Tahoma;font-size:8pt; width:180px' >"
                + HttpUtility.HtmlEncode(wfLastRunTime)
                + "</label></td></tr>"               
                + "<tr valign='top' height='10'><td colspan='5'>&nbsp;</td></tr></table>");
            // The Tasks heading and description are written here rather than in
            // DisplayItemTaskInfo, whose grid is appended directly after this text.
            builderWFInfo.Append("<table width='100%' cellspacing='0' cellpadding='0' border='0' style='padding-top:2px'><tbody>"
            + "<tr><td valign='top' style='padding: 4px;' class='ms-linksectionheader' colspan='2'>Tasks</td></tr>"
            + "<tr><td valign='top' class='ms-descriptiontext' style='padding-left: 7px;padding-top: 0px;padding-bottom: 7px;'><div style='font-size: 2pt'><br></div>"
            + "<span id='ctl00_PlaceHolderMain_labelTaskSection'>The following tasks have been assigned to the participants in this workflow. "
            + "Click a task to edit it. You can also view these tasks in the list <label>Tasks</label>.</span></td></tr></tbody></table>");
            return builderWFInfo;
        }

        //Constructing Tasks table
        private StringBuilder DisplayItemTaskInfo(SPWeb web, string itemID, SPList taskList, string workflowName, string itemName, string listName)
        {
            // fieldValueList holds one row at a time and is cleared after each row; its five
            // entries must stay in the same order as the five headers in fieldNameList.
            List<string> fieldValueList = new List<string>();
            List<string> fieldNameList = new List<string>();
            int itemCount = 0;
            bool xLinkMatchesItem = false;            
            StringBuilder builderTaskTable;

            fieldNameList.Add("Assigned To");
            fieldNameList.Add("Title");
            fieldNameList.Add("Due Date");
            fieldNameList.Add("Status");
            fieldNameList.Add("OutCome");

            // The builder returned here already holds the opening table tag and header row; task
            // rows are appended to it and the table is closed after the loop.
            builderTaskTable = CreateDataGridOnPage(fieldNameList, "Tasks"); //creating a grid to add task info

            // Every item in the task list is checked; only tasks with a readable xLink value and a
            // matching workflow name are shown.
            foreach (SPListItem listItem in taskList.Items)
            {
                int id = -1;
                // Reset for each task so a match found for an earlier task does not carry over.
                xLinkMatchesItem = false; //each task is matched on its own xLink
                if (ChecklistItemXLinkExist(listItem)) //if xlink activity is completed
                {
                    try
                    {
                        // First xLink format: the text after the first '=' up to the next ',' is
                        // the item ID, e.g. "...ID=12, Doc" gives "12, Doc", then "12", then 12.
                        // No '=' or a non-numeric part throws and the catch tries the second
                        // format.
                        id = Convert.ToInt32(listItem["xLink"].ToString().Split('=')[1].Split(',')[0]);//get task orignal id from xlink field
                    }
                    catch
                    {
                        // Second format "url, text": the trimmed text after the first comma is the
                        // item name. An exception thrown in this block is not caught here and ends
                        // in the outer catch, replacing the whole report.
                        var xlink = listItem["xLink"].ToString().Split(',')[1].Trim();
                        string xlinkURL = listItem["xLink"].ToString().Split(',')[0];
                        // With the site URL removed, a remainder such as "/Docs/7" splits on '/'
                        // into "", "Docs" and "7", so element 2 is the item segment and element 1
                        // the list segment.
                        string  listandItemId = xlinkURL.Replace(web.Url, "");
                        string itemidfromWorkflowTask = listandItemId.Split('/')[2];
                        listandItemId = listandItemId.Split('/')[1];
                        string itemname = itemName.Split(',')[1].Trim();
                        string listInWorkflowTask = listName.Split(',')[1].Trim();
                        // The task matches when the record's item name equals either the xLink
                        // text or the item segment, and the list segment equals the record's list
                        // name.
                        if (!((itemname == xlink || itemname == itemidfromWorkflowTask) && listandItemId == listInWorkflowTask))                          
                        xLinkMatchesItem = false;                                                
                        else
                            xLinkMatchesItem = true;
                       
                    }
                    // When the first format failed, id is still -1, so only xLinkMatchesItem can
                    // select the task; in either case the WF value must contain the task's
                    // "Workflow Name".
                    if ((Convert.ToInt32(itemID) == id || xLinkMatchesItem) && (workflowName.Contains(listItem["Workflow Name"].ToString())))//if task is related to the entry in workflow(given using itemID)
                    {
                        itemCount++;
                        
                        // A user value in the form "5;#Reviewers" splits on '#' into "5;" and
                        // "Reviewers", and only the part after '#' is shown.
                        if (listItem["Assigned To"] != null)
                            fieldValueList.Add(listItem["Assigned To"].ToString().Split('#')[1]);
                        else
                            fieldValueList.Add(string.Empty);

                        if (listItem["Title"] != null)
                            fieldValueList.Add(listItem["Title"].ToString());
                        else
                            fieldValueList.Add(string.Empty);

                        if (listItem["Due Date"] != null)
                            fieldValueList.Add(listItem["Due Date"].ToString());
                        else
                            fieldValueList.Add(string.Empty);

                        if (listItem["Status"] != null)
                            fieldValueList.Add(listItem["Status"].ToString());
                        else
                            fieldValueList.Add(string.Empty);

                        // The fifth column, headed OutCome, is filled from Completed: a value
                        // equal to "true" in any letter case is shown as "Completed", anything
                        // else as stored.
                        if (listItem["Completed"] != null)
                        {
                            if (listItem["Completed"].ToString().ToLower().Equals("true"))
                                fieldValueList.Add("Completed");
                            else
                                fieldValueList.Add(listItem["Completed"].ToString());
                        }
                        else
                            fieldValueList.Add(string.Empty);
                        // The helper appends to the same builder and returns it, so reassigning
                        // keeps the one growing table.
                        builderTaskTable = AddRowInTasksDataGrid(fieldValueList, fieldNameList, builderTaskTable);
                        fieldValueList.Clear();
                    }
                }
            }            
            // Closes the tbody and table opened by CreateDataGridOnPage.
            builderTaskTable.Append("</tbody></table>");
            return builderTaskTable;
        }

        /// <summary>
        /// Returns true when the task has a readable xLink value; a missing field throws in the
        /// indexer and an empty value throws on ToString, and both give false.
        /// </summary>
        private bool ChecklistItemXLinkExist(SPListItem listItem)
        {
            try
            {
                var xlink = listItem["xLink"].ToString(); // to select those tasks which were created using workflowct and has xlink field
                return true;
            }
            catch (Exception)
            {
                //Moved on to next item - not a Original Checklist Item                   
                return false;
            }
        }

        //Constructing Workflow History table
        private StringBuilder DisplayItemWorkflowHistory(SPWeb web, string listID, string itemID, SPList historyList, string workflowName)
        {
            int itemCount = 0;
            string assoctionID = string.Empty;
            List<string> fieldValueList = new List<string>();
            List<string> fieldNameList = new List<string>();
            StringBuilder builderHistoryTable = new StringBuilder();

            fieldNameList.Add("Date Occured");
            fieldNameList.Add("Event Type");
            fieldNameList.Add("User ID");
            fieldNameList.Add("Description");
            fieldNameList.Add("OutCome");

            //Constructing Workflow History table
            builderHistoryTable.Append("<table width='100%' cellspacing='0' cellpadding='0' border='0' style='padding-top:2px'><tbody>"
            + "<tr><td valign='top' style='padding: 4px;' class='ms-linksectionheader' colspan='2'>Workflow History</td></tr>"
            + "<tr><td valign='top' class='ms-descriptiontext' style='padding-left: 7px;padding-top: 0px;padding-bottom: 7px;'><div style='font-size: 2pt'><br></div>"
            + "<span id='ctl00_PlaceHolderMain_labelTaskSection'>The following events have occurred in this workflow. "
            +  "<label>Workflow History</label>.</span></td></tr></tbody></table>");

            // Looks for the association on the workflow's list whose name equals workflowName and
            // keeps its parent association ID; if several match, the last one wins. Failures here
            // are ignored so the history grid is still built.
            try
            {
                SPList list = web.Lists[new Guid(listID)];

                foreach (SPWorkflowAssociation wrkflAssociation in list.WorkflowAssociations)
                {
                    if (wrkflAssociation.Name == workflowName)
                       assoctionID  = wrkflAssociation.ParentAssociationId.ToString();
                }
            }
            catch
            {
                //do nothing
            }

            // Unlike the task grid, the header builder is appended into the section builder that
            // already holds the heading text.
            builderHistoryTable.Append(CreateDataGridOnPage(fieldNameList, "Workflow History")); //create a grid "history table" to store info of the task of each workflow

            // Every history item is scanned; only entries whose primary item and list match the
            // record are shown.
            foreach (SPListItem listItem in historyList.Items)
            {
                bool hasItemAndListID = true;

                //Check if the ItemID and ListID in as Workflow History Items Properties are the MigratedWorkflowInfo List Item
                //for which the current click of "History" button has been pressed
                try
                {
                    // Both values are read only to test that the fields exist and are not empty; a
                    // missing or empty field clears hasItemAndListID and the item is skipped.
                    string itemIDRelatedWithWF = listItem["wfhPrimaryItemID"].ToString(); //item id on which workflow is running
                    string listIDRelatedWithWF = listItem["wfhListID"].ToString(); // list id on which current workflow is running
                   

                    hasItemAndListID = true;
                }
                catch (Exception)
                {
                    hasItemAndListID = false;
                }

                if (hasItemAndListID)
                {
                    // Compared as plain strings, so the record's WorkflowListID and WorkflowItemID
                    // text must match the stored wfhListID and wfhPrimaryItemID text exactly.
                    if (listItem["wfhPrimaryItemID"].ToString() == itemID && listItem["wfhListID"].ToString() == listID && hasItemAndListID) //check if work-flow history is related to current process
                    {
                        itemCount++;

                        if (listItem["wfhDateOccurred"] != null)
                            fieldValueList.Add(listItem["wfhDateOccurred"].ToString());
                        else
                            fieldValueList.Add(string.Empty);

                        if (listItem["wfhEventType"] != null)
                            fieldValueList.Add(listItem["wfhEventType"].ToString());
                        else
                            fieldValueList.Add(string.Empty);

                        // Same "id;#name" handling as Assigned To: only the text after '#' is
                        // shown.
                        if (listItem["wfhUserID"] != null)
                            fieldValueList.Add(listItem["wfhUserID"].ToString().Split('#')[1]);
                        else
                            fieldValueList.Add(string.Empty);

                        if (listItem["wfhDescription"] != null)
                            fieldValueList.Add(listItem["wfhDescription"].ToString());
                        else
                            fieldValueList.Add(string.Empty);

                        if (listItem["wfhOutcome"] != null)
                            fieldValueList.Add(listItem["wfhOutcome"].ToString());
                        else
                            fieldValueList.Add(string.Empty);

                        // The task row helper is reused for history rows, since both grids have
                        // five columns.
                        builderHistoryTable = AddRowInTasksDataGrid(fieldValueList, fieldNameList, builderHistoryTable);
                        
                        fieldValueList.Clear();
                    }
                }
            }

            return builderHistoryTable;
        }

        //Creating a empty grid to add task info 
        private StringBuilder CreateDataGridOnPage(List<string> listItemFieldNames, String tableType)
        {
            StringBuilder builderTaskTable = new StringBuilder();
            
            // Opens the grid table and header row; the caller appends data rows and supplies the
            // closing tags.
            builderTaskTable.Append("<table id='' class='ms-listviewtable' width='100%' cellspacing='0' cellpadding='1' border='0' dir='None' summary=" + tableType + "><tbody><tr valign='TOP' class='ms-viewheadertr'>");            
            foreach (var listItemFieldName in listItemFieldNames)
            {
                // Column titles are inserted without encoding, so callers pass only fixed header
                // names.
                builderTaskTable.Append("<th nowrap='' class='ms-vh' scope='col'>"
                + "<div style='width:100%;position:relative;left:0;top:0;'>"
                + "<table height='100%' cellspacing='1' cellpadding='0' class='ms-unselectedtitle' displayname=" + listItemFieldName + " name=" + listItemFieldName + " filterdisable='TRUE' sortdisable='TRUE' sortable='' style='width:100%;'>"
                + "<tbody><tr><td width='100%' nowrap='' class='ms-vb'>" + listItemFieldName + "<img border='0' alt='' src='/_layouts/images/blank.gif'></td>"
                + "<td style='position: absolute; right: 1px;' class=''><img width='13px' alt='Open Menu' style='visibility: hidden;' src='/_layouts/images/menudark.gif'></td></tr></tbody></table>"
                + "</div></th>");
            }
            // Only the header row is closed; the table stays open for the rows that follow.
            builderTaskTable.Append("</tr>");
            return builderTaskTable;
        }

        private StringBuilder AddRowInTasksDataGrid(List<string> listItemFieldValues, List<string> listItemFieldNames, StringBuilder tableData)
        {
             try
             {
                 // Appends one row with one encoded cell per value, then a spacer row whose
                 // colspan of 5 matches the five columns both grids use, and returns the same
                 // builder.
                 tableData.Append("<tr class=''>");
                 foreach (var listItemFieldValue in listItemFieldValues)
                 {

                     tableData.Append("<td class='ms-vb-user'><table cellspacing='0' cellpadding='0' dir=''><tbody><tr><td class='ms-vb' style='padding: 1px 0px 0px 0px;'>"
                     + "<label>" + HttpUtility.HtmlEncode(listItemFieldValue) + "</label>"
                     + "</td></tr></tbody></table></td>");
                 }
                 tableData.Append("</tr><tr valign='top' height='10'><td colspan='5'>&nbsp;</td></tr>");
                 return tableData;
             }
             catch (Exception ex)
             {
                 throw ex;
             }
        }

    }
}
