// Stand-in for SharePoint Server's object model (Microsoft.SharePoint.dll), which can't be had here:
// only what HistoryPage calls. The web, its lists, their items and workflow associations are read
// from the XML file that the appSetting "SPSiteData" of the site's web.config names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public SPWeb Web { get; private set; }

        //one context a request, kept in the request's HttpContext
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                SPContext context = http.Items[typeof(SPContext)] as SPContext;
                if (context == null)
                {
                    XElement web = XElement.Load(http.Server.MapPath(WebConfigurationManager.AppSettings["SPSiteData"]));
                    context = new SPContext { Web = new SPWeb(web) };
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }
    }

    public class SPWeb
    {
        internal SPWeb(XElement web)
        {
            Url = (string)web.Attribute("Url");
            MasterUrl = (string)web.Attribute("MasterUrl");
            Lists = new SPListCollection(web.Elements("List").Select(list => new SPList(list)).ToList());
        }

        /// <summary>
        /// Only stored here; in SharePoint this flag decides whether updates are allowed from a GET
        /// request.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }
        public string Url { get; private set; }
        public string MasterUrl { get; private set; }
        public SPListCollection Lists { get; private set; }
    }

    public class SPListCollection
    {
        private readonly List<SPList> lists;

        internal SPListCollection(List<SPList> lists)
        {
            this.lists = lists;
        }

        public SPList this[string title]
        {
            get { return Find(list => list.Title == title, title); }
        }

        public SPList this[Guid id]
        {
            get { return Find(list => list.ID == id, id); }
        }

        private SPList Find(Func<SPList, bool> match, object key)
        {
            SPList found = lists.FirstOrDefault(match);
            if (found == null)
                throw new ArgumentException("List '" + key + "' does not exist in this web.");
            return found;
        }
    }

    public class SPList
    {
        internal readonly string Title;
        internal readonly Guid ID;

        internal SPList(XElement list)
        {
            Title = (string)list.Attribute("Title");
            ID = (Guid)list.Attribute("ID");
            Items = new SPListItemCollection();
            Items.AddRange(list.Elements("Item").Select(item => new SPListItem(item)));
            WorkflowAssociations = new SPWorkflowAssociationCollection();
            WorkflowAssociations.AddRange(list.Elements("Workflow").Select(workflow => new SPWorkflowAssociation
            {
                Name = (string)workflow.Attribute("Name"),
                ParentAssociationId = (Guid)workflow.Attribute("ParentAssociationId")
            }));
        }

        public SPListItemCollection Items { get; private set; }
        public SPWorkflowAssociationCollection WorkflowAssociations { get; private set; }

        public SPListItem GetItemById(int id)
        {
            SPListItem found = Items.FirstOrDefault(item => item.ID == id);
            if (found == null)
                throw new ArgumentException("Item " + id + " does not exist in list '" + Title + "'.");
            return found;
        }
    }

    public class SPListItemCollection : List<SPListItem>
    {
    }

    public class SPListItem
    {
        private readonly XElement item;

        internal SPListItem(XElement item)
        {
            this.item = item;
        }

        internal int ID
        {
            get { return (int)item.Attribute("ID"); }
        }

        public string Name
        {
            get { return (string)item.Attribute("Name"); }
        }

        //a field is an attribute under its internal name, where a space stands as _x0020_
        public object this[string fieldName]
        {
            get
            {
                XAttribute field = item.Attribute(XmlConvert.EncodeName(fieldName));
                if (field == null)
                    throw new ArgumentException("Field '" + fieldName + "' does not exist on this item.");
                return field.Value.Length == 0 ? null : field.Value;
            }
        }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    public class SPWorkflowAssociation
    {
        public string Name { get; internal set; }
        public Guid ParentAssociationId { get; internal set; }
    }

    public class SPWorkflowAssociationCollection : List<SPWorkflowAssociation>
    {
    }
}
