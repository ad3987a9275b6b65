/*
 * Resolves slash-separated paths against an XML tree, with one object for each node level that has
 * been visited. Each object wraps one XmlNode and a TagKey, which is the path prefix it stands
 * for. A path is resolved by cutting the TagKey off the front, then either reading a child value
 * or attribute here or passing the path down to a child object. XmlLoop and InitList turn repeated
 * child elements into lists with a cursor that Next moves, and GetXmlValue reads from the element
 * that cursor points at. Children inherit the namespace manager and the prefix their parent last
 * matched, and all objects share the static Indent depth counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
    internal class TaxDataPrintObject
    {
        /// <summary>
        /// Handed down from the parent through SetNode. InitList and the lookups use it without a
        /// null check, so SetNode must supply a manager before any path is resolved on an object
        /// that has a Node.
        /// </summary>
        private System.Xml.XmlNamespaceManager _nsmgr;

        /// <summary>
        /// Every construction increments the static InstanceCount, so Instance numbers the objects
        /// 1, 2, 3 and so on across all trees in the process.
        /// </summary>
        public TaxDataPrintObject (string key)
        {
            TagKey = key;
            Instance = ++InstanceCount;
        }

        /// <summary>
        /// TagKey is the path prefix this object covers, for example "R/A" for the child that
        /// XmlLoop creates for segment A under "R". Every incoming inTag must begin with it,
        /// because the methods strip TagKey.Length characters from the front.
        /// </summary>
        public string TagKey { get; set; }

        protected System.Xml.XmlNode Node { get; set; }
        /// <summary>
        /// Recursion depth shared by every instance. GetXmlValue and XmlLoop add one on entry and
        /// write that many spaces to the debug output. They must subtract one on every return path,
        /// or the indentation drifts for all later calls.
        /// </summary>
        private static int Indent { get; set; }
        private static int InstanceCount { get; set; }
        private int Instance { get; set; }

        /// <summary>
        /// Cursor for each list: -1 before the first Next or after the end, otherwise the index of
        /// the element the next Next call will select.
        /// </summary>
        protected Dictionary<string, int> ListObjectIndizes = new Dictionary<string, int>();
        /// <summary>
        /// Current entry for each key: the selected list element, or, when XmlLoop filled it, the
        /// child object that owns the list named by the key.
        /// </summary>
        protected Dictionary<string, TaxDataPrintObject> ListObjectCurrent = new Dictionary<string, TaxDataPrintObject>();
        /// <summary>
        /// Element lists built by InitList, keyed by the path relative to TagKey without a leading
        /// slash.
        /// </summary>
        protected Dictionary<string, List<TaxDataPrintObject>> ListObjects = new Dictionary<string, List<TaxDataPrintObject>>();
        /// <summary>
        /// Single child objects that XmlLoop creates for a first path segment and reuses on later
        /// calls.
        /// </summary>
        protected Dictionary<string, TaxDataPrintObject> DicObjects = new Dictionary<string, TaxDataPrintObject>();

        /// <summary>
        /// Returns 0 for a key with no list, so callers use it both as an existence test and as a
        /// size.
        /// </summary>
        public int ObjectCount (string key)
        {
            if (!ListObjects.ContainsKey(key))
                return 0;

            return ListObjects[key].Count;
        }

        /// <summary>
        /// The prefix that matched last in this object; child objects start with it.
        /// </summary>
        private string _scheme = string.Empty;

        /// <summary>
        /// Node stays null until this is called; while it is null, GetXmlValue returns an empty
        /// string and InitList returns false.
        /// </summary>
        public void SetNode (System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nmsgr)
        {
            Node = node;
            _nsmgr = nmsgr;
        }

        /// <summary>
        /// Returns true at once if a list for key already exists, without moving its cursor.
        /// </summary>
        public bool InitList (string inTag, string key)
        {
            if (ListObjects.ContainsKey(key))
                return true;

            // For example, TagKey "R" and inTag "R/L" leave "/L", which becomes "L" once the
            // leading slash is dropped.
            var tag = inTag.Substring(TagKey.Length);

            var res = false;

            if (Node != null)
            {
                if (tag.StartsWith("/"))
                    tag = tag.Substring(1);

                // Each prefix in scope is tried in turn as "prefix:tag". The first one that
                // selects any nodes is kept in _scheme, passed on to the new elements and used by
                // later lookups in this object.
                var aliases = _nsmgr.GetNamespacesInScope(System.Xml.XmlNamespaceScope.All);

                System.Xml.XmlNodeList nodeList = null;

                if (aliases != null)
                {
                    foreach (var alias in aliases)
                    {
                        var prefix = alias.Key + ":";

                        nodeList = Node.SelectNodes($"{prefix}{tag}", _nsmgr);
                        if ((nodeList != null) && (nodeList.Count > 0))
                        {
                            _scheme = prefix;
                            break;
                        }
                    }
                }

                if ((nodeList != null) && (nodeList.Count > 0))
                { 
                    // Each element becomes an object whose TagKey is the full inTag, so paths
                    // below the list path resolve inside the current element.
                    var lx = new List<TaxDataPrintObject>();

                    foreach(System.Xml.XmlNode node in nodeList)
                    {
                        var obj = new TaxDataPrintObject(inTag);
                        obj.SetNode(node, _nsmgr);
                        obj._scheme = _scheme;
                        lx.Add(obj);
                        res = true;
                    }

                    // The list and its cursor are stored under the relative tag. When nothing
                    // matched, nothing is stored, so a later call tries the lookup again.
                    ListObjects.Add(tag, lx);
                    ListObjectIndizes.Add(tag, -1);
                }
            }

            // Positions the new list on element 0, so a successful InitList leaves a current
            // element ready.
            if (res) Next(tag);

            return res;
        }

        /// <summary>
        /// Moves the cursor and returns whether a current element is set. With two elements,
        /// successive calls give element 0 (true), element 1 (true), then false with the cursor
        /// back at -1, and the next call starts again at element 0. After the false, the last
        /// element stays in ListObjectCurrent.
        /// </summary>
        public bool Next (string key)
        {
            var res = false;

            if (ObjectCount(key) > 0)
            {
                if (ListObjectIndizes[key] < 0)
                {
                    ListObjectCurrent[key] = ListObjects[key][0];
                    ListObjectIndizes[key] = 1;
                }
                else
                {
                    if (ListObjectIndizes[key] >= ListObjects[key].Count)
                    {
                        ListObjectIndizes[key] = -1;
                        return false;
                    }

                    ListObjectCurrent[key] = ListObjects[key][ListObjectIndizes[key]];
                    ListObjectIndizes[key]++;
                }

                if (ListObjectCurrent.ContainsKey(key))
                {
                    res = ListObjectCurrent[key] != null;
                } 
            }
            else
            {
                // With no list for the key, any current entry is removed, so GetXmlValue no longer
                // delegates to it.
                ListObjectCurrent.Remove(key);
            }

            return res;
        }

        public string GetXmlValue(string inTag, string key)
        {
            Indent++;
            for (int i = 0; i < Indent; ++i)
                Debug.Write(" ");

            var res = string.Empty;

            // A current list element whose TagKey prefixes inTag takes the whole request, so the
            // value comes from the element the loop cursor points at.
            if (ListObjectCurrent.ContainsKey(key) && inTag.StartsWith(ListObjectCurrent[key].TagKey))
            {
                res = ListObjectCurrent[key].GetXmlValue(inTag, key);
                Indent--;
                return res;
            }

            if (Node != null)
            {
                // Prüfe auf Key
                var tag = inTag.Substring(TagKey.Length);
                if (tag.StartsWith("/"))
                    tag = tag.Substring(1);

                // Splits at the first slash: leftOver is the first segment and rightOver the rest.
                // With no slash both stay empty and the tag is read at this level.
                int splitter = tag.IndexOf('/');

                string rightOver = string.Empty;
                string leftOver = string.Empty;
                if (splitter > 0)
                {
                    leftOver = tag.Substring(0, splitter);
                    rightOver = tag.Substring(splitter);
                    if (rightOver.StartsWith("/"))
                        rightOver = rightOver.Substring(1);
                }

                // A rest of "." means the value of leftOver itself, so only a longer rest descends
                // to a child.
                if (rightOver != string.Empty && rightOver != ".")
                {
                    
                    if (DicObjects.ContainsKey(leftOver))
                    {
                        res = DicObjects[leftOver].GetXmlValue(inTag, leftOver); ;
                    }
                    else if (ListObjectCurrent.ContainsKey(leftOver))
                    {
                        res = ListObjectCurrent[leftOver].GetXmlValue(inTag, leftOver);
                    }
                    else
                    {
                        // Without a cached or current child, a temporary object for the first node
                        // named _scheme plus leftOver answers. It is not stored, so this lookup
                        // runs again on every call.
                        var obj = new TaxDataPrintObject(TagKey + "/" + leftOver);
                        var newTag = $"{_scheme}{leftOver}";
                        var newNode = Node.SelectSingleNode(newTag, _nsmgr);
                        if (newNode != null)
                        {
                            obj.SetNode(newNode, _nsmgr);
                            obj._scheme = _scheme;
                            res = obj.GetXmlValue(inTag, leftOver);
                        }
                    }
                }
                else
                {
                    // es folgt Wert
                    if (!tag.StartsWith("@"))
                    {
                        // For a slash-free tag leftOver is empty. A tag that names a current list
                        // reads that element with key ".", and any other tag is read as a child
                        // element of Node.
                        if (ListObjectCurrent.ContainsKey(leftOver))
                        {
                            res = ListObjectCurrent[leftOver].GetXmlValue(inTag, tag);
                        }
                        else if (string.IsNullOrWhiteSpace(leftOver) && ListObjectCurrent.ContainsKey(tag))
                        {
                            res = ListObjectCurrent[tag].GetXmlValue(inTag, ".");
                        }
                        else
                        { 
                            res = GetNodeValue(tag);
                        }
                    }
                    else
                    {
                        res = GetNodeAttribute(tag);

                    }
                }
            }

            Indent--;

            return res;
        }

        /// <summary>
        /// Tries the bare name first, then the name with _scheme, then with each prefix the manager
        /// enumerates, where an empty prefix gives the bare name; it stops at the first hit. XPath
        /// errors inside the try count as no match. InnerText includes the text of all descendants.
        /// </summary>
        private string GetNodeValue(string tag)
        {
            var szRet = string.Empty;
            // Element im aktuellen Node finden
            if (!tag.StartsWith("@"))
            {
                var newTag = $"{_scheme}{tag}";

                System.Xml.XmlNode nodeTmp = Node.SelectSingleNode(tag);

                try
                {
                    if (nodeTmp == null)
                    {
                         nodeTmp = Node.SelectSingleNode(newTag, _nsmgr);
                    }

                    if (nodeTmp == null)
                    {                       
                        foreach (var key in _nsmgr)
                        {
                            newTag = string.IsNullOrWhiteSpace(key.ToString()) ? $"{tag}" : $"{key}:{tag}";

                            nodeTmp = Node.SelectSingleNode(newTag, _nsmgr);
                            if (nodeTmp != null)
                            {
                                break;
                            }
                        }
                    }
                }

                catch (Exception)
                {
                }

                if (nodeTmp != null)
                    szRet = nodeTmp.InnerText;
            }

            return szRet;
        }

        /// <summary>
        /// The attribute is read without a prefix first, then by the name with the scheme
        /// prefix in front.
        /// </summary>
        private string GetNodeAttribute(string tag)
        {
            var szRet = string.Empty;

            // Element im aktuellen Node finden
            if (tag.StartsWith("@"))
            {
                // Drops the @; a tag without it returns an empty string.
                var key = tag.Substring(1);
                var newTag = $"{_scheme}{key}";
                try
                {
                    if (Node.Attributes != null)
                    {
                        var attribute = Node.Attributes[key];
                        if (attribute != null)
                            szRet = attribute.InnerText;
                        else
                        {
                            attribute = Node.Attributes[newTag];
                            if (attribute != null)
                                szRet = attribute.InnerText;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return szRet;
        }

        /// <summary>
        /// Starts or advances the loop for the path inTag and returns whether a current element
        /// exists for it; key names the list to check at this level.
        /// </summary>
        public bool XmlLoop(string inTag, string key)
        {
            Indent++;
            for (int i = 0; i < Indent; ++i)
                Debug.Write(" ");

            bool res = false;

            var checktag = inTag;
            var splitter = inTag.LastIndexOf('/');
            if (splitter > 0)
                checktag = inTag.Substring(0, splitter);

            // inTag names a list directly below this node. Trace with TagKey "R", inTag "R/L" and
            // key "L": the first call builds list L and positions it on element 0, then the check
            // below finds inTag equal to that element's TagKey and returns true. Each later call
            // only runs Next, which returns false once the list is past its end.
            if (checktag == TagKey)
            {
                var lastTagKey = inTag.Substring(splitter);
                if (lastTagKey.StartsWith("/"))
                    lastTagKey = lastTagKey.Substring(1);
                var isInit = false;
                if (ObjectCount(lastTagKey) == 0)
                {
                    InitList(inTag, lastTagKey);
                    isInit = true;
                }

                if (!isInit)
                {
                    res = Next(lastTagKey);
                    Indent--;
                    return res;
                }
            }
                
            if (ListObjectCurrent.ContainsKey(key) && inTag.StartsWith(ListObjectCurrent[key].TagKey))
            {
                // Path below the current element with its last segment removed; for element "R/L"
                // and inTag "R/L/A/M" this gives "A". An empty result means inTag is the element's
                // own path, which counts as a live loop.
                var checkTag = inTag.Substring(ListObjectCurrent[key].TagKey.Length);
                if (checkTag.StartsWith("/"))
                    checkTag = checkTag.Substring(1);

                splitter = checkTag.LastIndexOf('/');
                if (splitter > 0)
                    checkTag = checkTag.Substring(0, splitter);

                res = string.IsNullOrWhiteSpace(checkTag) || ListObjectCurrent[key].XmlLoop(inTag, checkTag);

                Indent--;
                return res;
            }
                
            if (Node != null)
            {
                // Prüfe auf Key
                var tag = inTag.Substring(TagKey.Length);
                if (tag.StartsWith("/"))
                    tag = tag.Substring(1);

                int splitter2 = tag.IndexOf('/');

                // Deeper path: the first segment is bound to a child object, cached in DicObjects,
                // and that child builds the list.
                if (splitter2 > 0)
                {
                    string leftOver = tag.Substring(0, splitter2);
                    string rightOver = tag.Substring(splitter2);
                    if (rightOver.StartsWith("/"))
                        rightOver = rightOver.Substring(1);

                    if (DicObjects.ContainsKey(leftOver))
                    {
                        res = DicObjects[leftOver].XmlLoop(inTag, rightOver.Contains("/") ? key : rightOver);
                    }
                    else
                    {
                        var obj = new TaxDataPrintObject(TagKey + "/" + leftOver);
                        var newTag = $"{_scheme}{leftOver}";
                        var newNode = Node.SelectSingleNode(newTag, _nsmgr);
                        if (newNode != null)
                        {
                            obj.SetNode(newNode, _nsmgr);
                            obj._scheme = _scheme;
                            DicObjects.Add(leftOver, obj);
                            // With more segments left, the child builds a list from its whole
                            // relative path and is registered under leftOver.
                            if (rightOver.Contains("/"))
                            {
                                res = obj.InitList(inTag, leftOver);
                                // An existing entry for the same key is replaced.
                                ListObjectCurrent[leftOver] = obj;
                            }
                            else
                            {
                                // Trace with TagKey "R" and inTag "R/A/L": child "R/A" wraps node
                                // A, builds list L and is stored as ListObjectCurrent["L"]. A
                                // later GetXmlValue("R/A/L/x", "L") is therefore passed to the
                                // child and then to its current element of L.
                                res = obj.InitList(inTag, rightOver);
                                ListObjectCurrent.Add(rightOver, obj);
                            }
                        }
                    }
                }
                else
                {
                    // The object registered under key builds list tag when this object holds no
                    // list named key; otherwise it advances that list with Next.
                    if (ListObjectCurrent.ContainsKey(key))
                    {
                        res = (ObjectCount(key) == 0) ? 
                            ListObjectCurrent[key].InitList(inTag, tag) : 
                            ListObjectCurrent[key].Next(tag);
                    }
                }
            }

            Indent--;
            return res;
        }
    }
}
