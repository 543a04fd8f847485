using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Federation.Presence;
using CALBEREL.Atlas.Log.Classes;
using SIPSorcery.SIP;
using Action = CALBEREL.Atlas.Federation.Action;
using Capabilities = CALBEREL.Atlas.Federation.Capabilities;
using Category = CALBEREL.Atlas.Federation.Category;
using ContactCard = CALBEREL.Atlas.Federation.ContactCard;
using ContentSharedLinks = CALBEREL.Atlas.Federation.ContentSharedLinks;
using ContentSharedNotes = CALBEREL.Atlas.Federation.ContentSharedNotes;
using RequestedCategory = CALBEREL.Atlas.Federation.RequestedCategory;
using Service = CALBEREL.Atlas.Federation.Service;
using State = CALBEREL.Atlas.Federation.State;
using Voice = CALBEREL.Atlas.Federation.Voice;

// ReSharper disable once CheckNamespace
namespace CALBEREL.Atlas.Federation.EnhancedPresence
{

    public class EnhancedPresence
    {
        private static readonly string       DELIMITER       = "\r\n--9250dbba7cdf422e9d448b68ffb3644a";
        private static readonly string       CLOSE_DELIMITER = DELIMITER + "--";
        private                 Categories   m_categories;
        private const           string       CRLF = "\r\n";
        private readonly        string       m_observedUserUri;
        private readonly        string       m_observingUserUri;
        private readonly        string       m_subscribedDisplayName;
        private                 BatchSub     m_batchSub;
        private                 list         m_resourceList;

        public EnhancedPresence(SIPURI a_observedUserUri, SIPURI a_observingUserUri, string a_subscribedDisplayName = null)
        {
            m_observedUserUri       = a_observedUserUri?.ToParameterlessString();
            m_observingUserUri      = a_observingUserUri?.ToParameterlessString();
            m_subscribedDisplayName = a_subscribedDisplayName;

            m_resourceList = new list() {uri = m_observingUserUri, version = 0, fullState = false};
            m_categories   = new Categories
            {
                Category = new List<Category>
                {
                    new Category
                    {
                        Name     = "state",
                        Instance = "0",
                        State    = new State {Availability = Availability.Undefined.ToString()}
                    }
                }
            };
        }

        public bool LoadFromInboundSubscribe(SIPRequest a_subscribeRequest)
        {
            if (a_subscribeRequest == null)
            {
                throw new ArgumentNullException(nameof(a_subscribeRequest));
            }

            string body = a_subscribeRequest.Body;

            if (body == null)
            {
                return false;
            }

            return body.DeserializeObject<BatchSub>(out m_batchSub);
        }

        public void LoadEnhancedPresenceFromOutboundSubscribeResponse(string a_presenceStr, string a_boundary, out string a_errMsg)
        {
            a_errMsg = string.Empty;

            if (string.IsNullOrEmpty(a_presenceStr))
            {
                a_errMsg = "Body is empty";
                return;
            }

            if (string.IsNullOrEmpty(a_boundary))
            {
                Categories c = ParseCategories(a_presenceStr);
                if (c == null)
                {
                    return;
                }

                c.UpdateTo(ref m_categories);
                return;
            }

            string delimiter = "--" + a_boundary;

            try
            {
                string[] parts = a_presenceStr.Split(new[] {delimiter}, StringSplitOptions.None);
                foreach (string part in parts)
                {
                    if (part.Trim() == "--")
                    {
                        break;
                    }

                    if (string.IsNullOrWhiteSpace(part))
                    {
                        continue;
                    }

                    if (part.IndexOf("resourceList", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        string listStr = part.Substring(part.IndexOf("<list", StringComparison.InvariantCultureIgnoreCase));
                        m_resourceList = ParseResourceList(listStr);

                        if (m_resourceList?.resource != null && m_resourceList.resource.Any(a_x => a_x.uri?.Equals(m_observedUserUri) == true && a_x.instance?.Any(a_ins => a_ins.state == instanceState.terminated) == true))
                        {
                            resource resource = m_resourceList.resource.FirstOrDefault(a_x => a_x.uri.Equals(m_observedUserUri));
                            instance instance = resource?.instance.FirstOrDefault(a_ins => a_ins.state == instanceState.terminated);
                            a_errMsg = instance?.SerializeObject(new XmlWriterSettings {OmitXmlDeclaration = true, IndentChars = "  "});
                        }
                    }

                    if (part.IndexOf("application/msrtc-event-categories+xml", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        string    categoryStr = part.Substring(part.IndexOf("<categories", StringComparison.InvariantCultureIgnoreCase));
                        Categories c           = ParseCategories(categoryStr);
                        if (c == null)
                        {
                            continue;
                        }

                        c.UpdateTo(ref m_categories);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Presence.ERROR(() => $"Exception in LoadEnhancedPresence Load: a_presenceStr = '{a_presenceStr}'.\r\nException: {exc.Message}");
            }
        }

        public bool LoadNewInfoFromNotifyWithPresenceUpdate(string a_presenceStr)
        {
            if (string.IsNullOrEmpty(a_presenceStr))
            {
                return false;
            }

            Categories c       = ParseCategories(a_presenceStr);
            List<string> updated = c?.UpdateTo(ref m_categories);

            return updated?.Any(x => x == "state") == true;
        }

        public string GetSubscribeEnhancePresenceBodyFromSipEvent(SIPEventPresence a_sipEventPresence)
        {
            Categories categories = new Categories
            {
                Category = new List<Category>(),
                Uri      = m_observedUserUri
            };

            if (m_batchSub?.Action?.CategoryList?.Category != null)
            {
                foreach (RequestedCategory requestedCategory in m_batchSub.Action.CategoryList.Category)
                {
                    switch (requestedCategory.Name)
                    {
                        case "calendarData":
                            categories.Category.Add(new Category {Name = "calendarData"});
                            break;
                        case "contactCard":
                            categories.Category.AddRange(GenerateContactCardCategories());
                            break;
                        case "note":
                            categories.Category.Add(new Category {Name = "note"});
                            break;
                        case "services":
                            categories.Category.AddRange(GenerateServicesCategories(a_sipEventPresence));
                            break;
                        case "state":
                            categories.Category.AddRange(GenerateStateCategories(a_sipEventPresence));
                            break;
                    }
                }
            }
            else
            {
                categories.Category.AddRange(GenerateStateCategories(a_sipEventPresence));
            }

            return GetMultiPartBody(string.Empty, new List<string> {GetInterestListBodyPart(), GetCategoriesBodyPart(categories)}, string.Empty);
        }

        public string GetNotifyEnhancePresenceBodyFromSipEvent(SIPEventPresence a_sipEventPresence)
        {
            Categories categories = new Categories
            {
                Category = new List<Category>(),
                Uri      = m_observedUserUri
            };

            categories.Category.AddRange(GenerateStateCategories(a_sipEventPresence));
            return categories.SerializeObject(new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true, IndentChars = ""});
        }

        public SIPEventPresence GetSipEventPresence()
        {
            if (m_categories == null)
            {
                return null;
            }

            SIPURI entity;
            try
            {
                entity = SIPURI.ParseSIPURIRelaxed(m_categories.Uri);
            }
            catch
            {
                return null;
            }

            string extension = m_categories.Category?.FirstOrDefault(a_x => a_x.Name.IndexOf("contactCard", StringComparison.InvariantCultureIgnoreCase) >= 0 &&
                                                                             !string.IsNullOrEmpty(a_x.ContactCard?.Identity?.Name?.DisplayName))?.ContactCard?.Identity?.Name?.DisplayName?.Trim();

            SIPEventPresence sipEventPresence = new SIPEventPresence(entity, extension);
            sipEventPresence.Tuples.AddRange(GetSipEventPresenceTuple(entity));
            return sipEventPresence;
        }

        public List<SIPEventPresenceTuple> GetSipEventPresenceTuple(SIPURI a_entity)
        {
            const string STATE     = "state";
            List<SIPEventPresenceTuple> presenceTuples = new List<SIPEventPresenceTuple>();

            if (m_categories == null)
            {
                return presenceTuples;
            }

            foreach (Category category in m_categories.Category)
            {
                if (category == null)
                {
                    continue;
                }
                if (category.Name?.Equals(STATE) != true)
                {
                    continue;
                }

                presenceTuples.Add(SIPEventPresenceTuple.Parse(category.Instance, category.State, a_entity));
            }
            return presenceTuples;
        }

        public string GenerateSubscriptionBody()
        {
            BatchSub batchSub = new BatchSub
            {
                Name   = string.Empty,
                Uri    = m_observingUserUri,
                Action = new Action
                {
                    Name      = "subscribe",
                    Id        = "982755232",
                    AdhocList = new AdhocList
                    {
                        Resource = new List<Resource>
                        {
                            new Resource
                            {
                                Uri = m_observedUserUri
                            }
                        }
                    },
                    CategoryList = new CategoryList
                    {
                        Category = new List<RequestedCategory>
                        {
                            new RequestedCategory {Name = "state"},
                            new RequestedCategory {Name = "calendarData"},
                            new RequestedCategory {Name = "note"},
                            new RequestedCategory {Name = "contactCard"},
                            new RequestedCategory {Name = "services"}
                        }
                    }
                }
            };

            return batchSub.SerializeObject(new XmlWriterSettings {Indent = false, OmitXmlDeclaration = true});
        }

        private IEnumerable<Category> GenerateContactCardCategories()
        {
            List<Category> categories = new List<Category>();

            int instance = -1;
            if (!string.IsNullOrEmpty(m_subscribedDisplayName))
            {
                Category cat = new Category
                {
                    Name        = "contactCard",
                    Instance    = (++instance).ToString(),
                    PublishTime = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture),
                    ContactCard = new ContactCard
                    {
                        IsUCEnabled = XmlConvert.ToString(true),
                        Company     = string.Empty,
                        Identity    = new Identity
                        {
                            Name  = new Name {DisplayName = m_subscribedDisplayName},
                            Email = string.Empty
                        }
                    }
                };
                categories.Add(cat);
            }
            else
            {
                categories.Add(new Category {Name = "contactCard"});
            }

            return categories;
        }

        private IEnumerable<Category> GenerateStateCategories(SIPEventPresence a_sipEventPresence)
        {
            List<Category> categories = new List<Category>();
            int            instance   = 0;
            a_sipEventPresence.Tuples.ForEach(a_state =>
            {
                Category category = new Category
                {
                    Name        = "state",
                    Instance    = (++instance).ToString(),
                    PublishTime = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture),
                    State       = new State
                    {
                        Availability = ((int) (uint) a_state.ToEnhancedAvailability()).ToString(),
                        Type         = StateType.AggregateState.Value
                    }
                };
                categories.Add(category);
            });
            return categories;
        }

        private IEnumerable<Category> GenerateCalendarDataCategories(SIPEventPresence a_sipEventPresence)
        {
            List<Category> categories = new List<Category>();
            a_sipEventPresence.Tuples.ForEach(a_state =>
            {
                Category category = new Category
                {
                    Name         = "calendarData",
                    Instance     = "0",
                    PublishTime  = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture),
                    CalendarData = new CalendarData()
                };

                categories.Add(category);

                Category category2 = new Category
                {
                    Name         = "calendarData",
                    Instance     = "1548260222",
                    PublishTime  = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture),
                    CalendarData = new CalendarData()
                };

                categories.Add(category2);

                Category category3 = new Category
                {
                    Name        = "calendarData",
                    Instance    = "2622002046",
                    PublishTime = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture),
                    CalendarData = new CalendarData()
                };

                categories.Add(category3);
            });
            return categories;
        }

        private IEnumerable<Category> GenerateServicesCategories(SIPEventPresence a_sipEventPresence)
        {
            List<Category> categories = new List<Category>();
            int            instance   = -1;
            a_sipEventPresence.Tuples.ForEach(a_state =>
            {
                Category category = new Category
                {
                    Name        = "services",
                    Instance  = (++instance).ToString(),
                    PublishTime = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture),
                    Services = new Federation.Services()
                    {
                        Service = new Service()
                        {
                            Uri = m_observedUserUri,
                            Capabilities = new Capabilities
                            {
                                Text = new Text
                                    { Render        = true, Capture = true, DeviceAvailability = 3500 },
                                GifInk = new GifInk
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500,
                                    },
                                IsfInk = new IsfInk
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500,
                                    },
                                Voice = new Voice
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500
                                    },
                                Video = new Video
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500
                                    },
                                ApplicationSharing = new ApplicationSharing
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500
                                    },
                                ContentWhiteboard = new ContentWhiteboard
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500
                                    },
                                ContentPoll = new ContentPoll
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500
                                    },
                                ContentQna = new ContentQna
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500
                                    },
                                ContentWeb = new ContentWeb
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500
                                    },
                                ContentPowerPoint = new ContentPowerPoint
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500
                                    },
                                ContentNativeFile = new ContentNativeFile
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500
                                    },
                                ContentSharedNotes = new ContentSharedNotes
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500
                                    },
                                ContentSharedLinks = new ContentSharedLinks
                                    {
                                        Render            = false,
                                        Capture           = false,
                                        DeviceAvailability = 3500
                                    }
                            }
                        }

                    }
                };
                categories.Add(category);
            });
            return categories;
        }

        private string GetMultiPartBody(string a_preamble, IEnumerable<string> a_encapsulations, string a_epilogue)
        {
            return a_preamble + string.Concat(a_encapsulations) + CLOSE_DELIMITER + a_epilogue;
        }

        private string GetEncapsulation(string a_bodyPart)
        {
            return DELIMITER + CRLF + a_bodyPart;
        }

        private string GetBodyPart(IEnumerable<string> a_headers, string a_body)
        {
            return string.Join(CRLF, a_headers) + CRLF + CRLF + a_body + CRLF;
        }

        private string GetHeader(string a_name, string a_value)
        {
            return a_name + ": " + a_value;
        }

        private string GetInterestListBodyPart()
        {
            List<string> headers = new List<string>
            {
                GetHeader("Content-Transfer-Encoding", "binary"),
                GetHeader("Content-ID", "resourceList"),
                GetHeader("Content-Type", "application/rlmi+xml")
            };

            return GetEncapsulation(GetBodyPart(headers, m_resourceList.SerializeObject(new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true, IndentChars = ""})));
        }

        private string GetCategoriesBodyPart(Categories a_categories)
        {
            List<string> headers = new List<string>
            {
                GetHeader("Content-Transfer-Encoding", "binary"),
                GetHeader("Content-Type", "application/msrtc-event-categories+xml")
            };

            return GetEncapsulation(GetBodyPart(headers, a_categories.SerializeObject(new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true, IndentChars = ""})));
        }

        private Categories ParseCategories(string a_categories)
        {
            return !a_categories.DeserializeObject<Categories>(out Categories categories) ? null : categories;
        }

        private list ParseResourceList(string a_listStr)
        {
            return !a_listStr.DeserializeObject<list>(out list listy) ? null : listy;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:ietf:params:xml:ns:rlmi")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="urn:ietf:params:xml:ns:rlmi", IsNullable=false)]
    public class list
    {
        
        private name[] nameField;
        
        private resource[] resourceField;
        
        private string uriField;
        
        private uint versionField;
        
        private bool fullStateField;
        
        private string cidField;
        
        [System.Xml.Serialization.XmlElementAttribute("name")]
        public name[] name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("resource")]
        public resource[] resource
        {
            get
            {
                return this.resourceField;
            }
            set
            {
                this.resourceField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
        public string uri
        {
            get
            {
                return this.uriField;
            }
            set
            {
                this.uriField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public uint version
        {
            get
            {
                return this.versionField;
            }
            set
            {
                this.versionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool fullState
        {
            get
            {
                return this.fullStateField;
            }
            set
            {
                this.fullStateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cid
        {
            get
            {
                return this.cidField;
            }
            set
            {
                this.cidField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn:ietf:params:xml:ns:rlmi")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="urn:ietf:params:xml:ns:rlmi", IsNullable=false)]
    public class name
    {
        
        private string languageField;
        
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string language
        {
            get
            {
                return this.languageField;
            }
            set
            {
                this.languageField = value;
            }
        }
        
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn:ietf:params:xml:ns:rlmi")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="urn:ietf:params:xml:ns:rlmi", IsNullable=false)]
    public class resource
    {
        
        private name[] nameField;
        
        private instance[] instanceField;
        
        private string uriField;
        
        [System.Xml.Serialization.XmlElementAttribute("name")]
        public name[] name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("instance")]
        public instance[] instance
        {
            get
            {
                return this.instanceField;
            }
            set
            {
                this.instanceField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
        public string uri
        {
            get
            {
                return this.uriField;
            }
            set
            {
                this.uriField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn:ietf:params:xml:ns:rlmi")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="urn:ietf:params:xml:ns:rlmi", IsNullable=false)]
    public class instance
    {
        
        private uint idField;
        
        private instanceState stateField;
        
        private string reasonField;
        
        private uint statusCodeField;
        
        private bool statusCodeFieldSpecified;
        
        private string cidField;
        
        private string poolFqdnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public uint id
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public instanceState state
        {
            get
            {
                return this.stateField;
            }
            set
            {
                this.stateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string reason
        {
            get
            {
                return this.reasonField;
            }
            set
            {
                this.reasonField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public uint statusCode
        {
            get
            {
                return this.statusCodeField;
            }
            set
            {
                this.statusCodeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool statusCodeSpecified
        {
            get
            {
                return this.statusCodeFieldSpecified;
            }
            set
            {
                this.statusCodeFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cid
        {
            get
            {
                return this.cidField;
            }
            set
            {
                this.cidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string poolFqdn
        {
            get
            {
                return this.poolFqdnField;
            }
            set
            {
                this.poolFqdnField = value;
            }
        }
    }
}
