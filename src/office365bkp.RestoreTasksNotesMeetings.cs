/*
 * Restores backed-up tasks, sticky notes, task requests and meeting messages into an Exchange
 * mailbox through EWS, and finds the target folder for a restore. Each upload method first looks
 * up its archive name in Guid_restore. If an id is stored there, the method binds to that existing
 * item; if there is no id, or binding fails, it builds a new one. Tasks are filled from an XML
 * property string by create_task and get attachments unpacked from a MIME file into a tmp folder
 * beside the assembly, which is emptied after the save. Notes, task requests and meetings receive
 * the backup file's bytes as MIME content instead. Each save tries Save into the folder and falls
 * back to Update with auto-resolve, and errors are caught and traced or dropped rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;

using Microsoft.Exchange.WebServices.Data;
using System.Xml;
using System.Text;

using System.Management.Automation;



namespace office365lib
{
	 public partial class office365bkp
	{

		 /// <summary>
		 /// Works out the folder class, then hands the name and class to checkforfolderid, which
		 /// fills the ref folder. A readable file at filepath wins: its whole text becomes the
		 /// class. Otherwise the class comes from Guid_restore under the display name. If that
		 /// lookup throws, or yields null, the class falls back to IPF.Note.
		 /// </summary>
		 public static void Getfolderid(string filepath,string folderdisplayname,ref ExchangeService obj_service,ref Folder folder){
		 try{
			   string folderclass="";
			    try{
				  if(filepath.Length>=1){
				  
						// A filepath that is empty or names no file leaves folderclass empty, so
						// the Guid_restore lookup below is used instead.
						if(File.Exists(filepath)){
						 folderclass= File.ReadAllText(filepath);
						}
				
				  
				  
				  }
			     }catch(Exception e){
			     }
				 
				 if(folderclass.Length<1){
				   try{
				   // The lookup result is cast to string, so a stored non-string value throws and
				   // lands in the catch below.
				   folderclass=(string) Guid_restore[folderdisplayname];
				   }catch(Exception ex){
				   
				     Write_trace("Error in getting folderclass "+ex.Message);
				     if(folderclass.Length<=1){
					folderclass="IPF.Note";
				     }
				   }
				  // A missing key can give null without throwing, and this check covers that case.
				  if(folderclass==null){
				    folderclass="IPF.Note";
				  }
				}
				// Doubled forward slashes become a backslash before the lookup, so "Inbox//Sub" is
				// passed on as "Inbox\Sub".
				folderdisplayname=folderdisplayname.Replace("//","\\");
				checkforfolderid(folderdisplayname,folderclass,ref obj_service,ref folder);
				
			  }catch(Exception excp){
			     Write_trace("Error in Getfolderid "+excp.ToString());
			  }
		} 
		
		/// <summary>
		/// Same lookup as Getfolderid, but it always uses the IPF.Note class. Here doubled slashes
		/// collapse to a single forward slash, not a backslash, and any error is dropped without a
		/// trace.
		/// </summary>
		public static void Getfolderid_tem(string folderdisplayname,ref ExchangeService obj_service,ref Folder folder){
		 try{
			    folderdisplayname=folderdisplayname.Replace("//","/");
			    string folderclass="IPF.Note";
				checkforfolderid(folderdisplayname,folderclass,ref obj_service,ref folder);
		 
	
			  }catch(Exception excp){}

		} 
		 
	  
		 /// <summary>
		 /// Decodes base64 text as UTF-8; for example "aGk=" gives "hi". Malformed base64, or a
		 /// null argument, makes the conversion throw, and the method then returns an empty string
		 /// instead.
		 /// </summary>
		 public static string Base64Decode(string base64EncodedData)
		  {
		       
		  string s="";
		       try{
		           
		            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
			    s= System.Text.Encoding.UTF8.GetString(base64EncodedBytes);

		       
		       }catch(Exception ex){}
		       
		       return s;
		       
		  }
	  
		  private static void create_taskrecurrence(){
		     
		  }
		  
		 /// <summary>
		 /// Copies task fields from an XML fragment onto the given task. The first node of
		 /// task_string is read, and each child element is matched by its exact, case-sensitive
		 /// name; unknown names are ignored. The text of the element's first child is the value.
		 /// Each field sits in its own try, so an empty element (FirstChild null) or a value that
		 /// fails to convert leaves only that property unset while the loop goes on. An error
		 /// outside those blocks, such as malformed XML, is traced and the whole task is left as it
		 /// was.
		 /// </summary>
		 private static void create_task(ref Microsoft.Exchange.WebServices.Data.Task task,string task_string){
		      
		      try{
		       string startdate="",duedate="";
		       string subject="";
		       string totalwork="",percentcomplete="";
		       
		       
		       XmlTextReader xmlFile;
		      
		       
		       xmlFile = new XmlTextReader(new StringReader(task_string));//Tis must be a valid XML or there will be exception!
		       // With no resolver, the reader does not fetch external resources named in the
		       // fragment.
		       xmlFile.XmlResolver = null;
		      
		       
		       
		       task_string=task_string.Replace("<head>","");
		       task_string=task_string.Replace("</head>","");
		       
		       
		       XmlDocument doc = new XmlDocument();
		      
		       // ReadNode returns only the first node from the reader; its child nodes are the
		       // fields handled below.
		       XmlNode node = doc.ReadNode(xmlFile);
		       
		       
		       
		       foreach (XmlNode cn in node.ChildNodes)
		       { 
			    
			     if(cn.Name=="startdate"){
			       
			       try{
				    startdate=cn.FirstChild.Value.ToString();
				    
				  
				    // Start date needs more than one character, while the other dates accept any
				    // non-empty value. Convert.ToDateTime parses with the current culture, so a
				    // backup written under another date format may fail and be skipped.
				    if(startdate.Length>1){
				      try{
				      
				       task.StartDate =Convert.ToDateTime(startdate); 
				     

				      }catch(Exception ex){
				      }
				      
				    }
				 
				  
			       
			       }
			       catch(Exception ex){
			       
			       }
			      
			     }
			     
			     if(cn.Name=="CompleteDate"){
			       
			       try{
				    string cdate=cn.FirstChild.Value.ToString();
				    
				   
				    if(cdate.Length>0){
				      try{
				      
				       task.CompleteDate =Convert.ToDateTime(cdate); 

				      }catch(Exception ex){
				      }
				      
				    }
				 
				  
			       
			       }
			       catch(Exception ex){
			       
			       }
			      
			     }
			     
			     
			     if(cn.Name=="duedate"){
			       
			       try{
				    duedate=cn.FirstChild.Value.ToString();
				    
				    if(duedate.Length>0){
				      try{
				      task.DueDate =Convert.ToDateTime(duedate); 
				     
				      }catch(Exception ex){
				      }
				      
				    }
			       
			       }
			       catch(Exception ex){
			       
			       }
			      
			     }
			     
			     
			     if(cn.Name=="subject"){
			       
			       try{
				    subject=cn.FirstChild.Value.ToString();
				    if(subject.Length>0){
				      try{
				       task.Subject=subject;
				      
				      }catch(Exception ex){
				      }
				    }
			       
			       }
			       catch(Exception ex){
			       
			       }
			      
			     }
			     
			     
			     if(cn.Name=="totalwork"){
			       
			       try{
				    totalwork=cn.FirstChild.Value.ToString();
				    
				    if(totalwork.Length>0){
				      try{
				           // TotalWork must be an integer string; "2.5" makes Convert.ToInt32
				           // throw, and the property stays unset.
				           task.TotalWork =Convert.ToInt32(totalwork); 
			     
				      }catch(Exception ex){
				      }
				    }
			       
			       }
			       catch(Exception ex){
			       
			       }
			      
			     }
			     
			     if(cn.Name=="percentcomplete"){
			       
			       try{
				    percentcomplete=cn.FirstChild.Value.ToString();
				    
				    if(percentcomplete.Length>0){
				      try{
				      task.PercentComplete =Convert.ToDouble(percentcomplete); 
				      }catch(Exception ex){
				      }
				    }
			       
			       }
			       catch(Exception ex){
			       
			       }
			      
			     }
			     
			     if(cn.Name=="ReminderDueBy_minutes"){
			       
			       try{
				    string reminderminutes=cn.FirstChild.Value.ToString();
				    
				    if(reminderminutes.Length>0){
				      try{
				      
					  // The ReminderDueBy_minutes value is stored as the task's
					  // ReminderMinutesBeforeStart.
					  task.ReminderMinutesBeforeStart=Convert.ToInt32(reminderminutes); 
					 
				      }catch(Exception ex){
				      }
				    }
			       
			       }
			       catch(Exception ex){
			       
			       }
			      
			     }
			     
			     
			     if(cn.Name=="owner"){
			       
			       try{
				    string owner=cn.FirstChild.Value.ToString();
			       
			       }
			       catch(Exception ex){
			       
			       }
			      
			     }
			     
			     
			     if(cn.Name=="Billing"){
			       
			       try{
				    
				    // Billing has no empty-value check, so an empty-text element still clears or
				    // sets BillingInformation, and a failure here is traced rather than silently
				    // dropped.
				    Write_trace("Setting Billing"+cn.FirstChild.Value.ToString()); 
				    task.BillingInformation =cn.FirstChild.Value.ToString();
				      
				       
			       
			       }
			       catch(Exception ex){
				       
				       
				        Write_trace("exception in setting billing"+ex.ToString());
			       
			       }
			      
			     }
			     //status
			     
			     
			     
			     if(cn.Name=="Status"){
			       
			       try{
				    string status=cn.FirstChild.Value.ToString();
				     // Status is compared lower-cased, so "InProgress" and "INPROGRESS" both
				     // match. A value matching none of the five names leaves the status untouched.
				     if(status.ToLower()=="inprogress" ){
				         task.Status=TaskStatus.InProgress;
				      }
				     
				       if(status.ToLower()=="deferred" ){
				         task.Status=TaskStatus.Deferred;
				      }
				    
				       
				        if(status.ToLower()=="notstarted" ){
				         task.Status=TaskStatus.NotStarted;
				      }
				    
				       
				       
				        if(status.ToLower()=="waitingonothers" ){
				         task.Status=TaskStatus.WaitingOnOthers;
				      }
				       
				        if(status.ToLower()=="completed" ){
				         task.Status=TaskStatus.Completed;
				      }
				   
			       
			       }
			       catch(Exception ex){
			       
			       }
			      
			     } 
			     
			     
			      
			      if(cn.Name=="actualwork"){
			       
			       try{
				    string actualwork=cn.FirstChild.Value.ToString();
				    
				    if(actualwork!=null){
				      try{
				       task.ActualWork =Convert.ToInt32(actualwork);
				      }catch(Exception ex){
				      }
				    }
				    
			       
			       }
			       catch(Exception ex){
			       
			       }
			      
			     }
			     
			   
			     if(cn.Name=="Listcomp"){
			      try{
				    string companies=cn.FirstChild.Value.ToString();
				    if(companies.Length>0){
				       string[] companylist;
				   
				      // A list such as "A;;B;" splits into "A", "", "B", "", and the empty-entry
				      // check below adds only A and B.
				      companylist= Regex.Split(companies, ";"); 
				      
				      if(companylist.Length>0){
				      
					for(int i=0;i<companylist.Length;i++){
					  if(companylist[i]!=""){
					    task.Companies.Add(companylist[i]);
					  }
					}
				      }
				    }
			       
			       
			     }catch(Exception ex){
			     }
			     
			    }
			    
			    if (cn.Name == "Mileage")
                            {

                                try
                                {
                                    string mileage = cn.FirstChild.Value.ToString();
                                    if (mileage.Length > 0)
                                    {
                                        Write_trace("Setting millage" + mileage);
                                        task.Mileage = mileage;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Write_trace("exception in setting Mileage" + ex.ToString());
                                }
                            }
                            
                            if(cn.Name=="ReminderDueBy"){
                                try{
                                    string reminderdueby=cn.FirstChild.Value.ToString();
				    if(reminderdueby.Length>0){
				      try{
				      
				     task.ReminderDueBy = Convert.ToDateTime(reminderdueby);
					 
				      }catch(Exception ex){
				      }
				    }
                                
                                }catch(Exception ex){
                                }
                            }
			    
			     if(cn.Name=="IsReminderSet"){
                               try{
                                  string isreminderset=cn.FirstChild.Value.ToString();
				    if(isreminderset.Length>0){
				      // Any non-empty value other than "false" in any case turns the reminder on,
				      // so "0" or "no" also sets IsReminderSet to true.
				      if(isreminderset.ToLower()=="false"){
				       task.IsReminderSet = false;
				      }else{
				       task.IsReminderSet = true;
				      }
				    }
                                
                                }catch(Exception ex){
                                }
                                
                            }
			    
			    
			     if(cn.Name=="txtbody"){
			      
			     
                                      try{
                               
		                                // The body is stored base64-encoded; text that is not
		                                // valid base64 decodes to an empty body instead of
		                                // failing.
		                                task.Body =Base64Decode(cn.FirstChild.Value.ToString());

                                     }catch(Exception ex){
                        
                	                
                                   }
                                 
			    
			    }
			     if(cn.Name=="importance"){
			      
			        try{
				    string importance=cn.FirstChild.Value.ToString();
				    if(importance.Length>0){
				     
				    // Unlike Status, importance is matched case-sensitively, so "high" is ignored
				    // while "High" sets Importance.High.
				    if(importance=="Normal" ){
				      task.Importance =Importance.Normal;
				    }
				    
				    if(importance=="Low" ){
				      task.Importance =Importance.Low;
				    }
				    
				    if(importance=="High" ){
				      task.Importance =Importance.High;
				    }

				    }
				   }
				   catch(Exception ex){
			       
			       }
			     
			    }
			    

		       
		       }
		      }catch(Exception ex_task){
		         Write_trace("Error in creating task "+ex_task.ToString());
		      }
		 
		}
		
		
		 /// <summary>
        /// Function to Convert Stream data to String format.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private static string StreamToString(Stream stream)
        {
            // Data is assigned before Seek runs, so a stream that throws on Seek still returns the
            // text already read.
            String data = string.Empty;
            try
            {
                // Disposing the reader also closes the stream, so the caller must not use it after
                // this call.
                using (StreamReader sr = new StreamReader(stream))
                {
                    data = sr.ReadToEnd();
                    stream.Seek(0, SeekOrigin.Begin); //Reset stream position
                    stream.Close();                   //Close stream
                }
            }
            catch (Exception ex)
            {
            }
            return data;
        }


        #region Methods for Extracting Embedded Attachments

        /// <summary>
        /// Function to read a whole stream into a byte array.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] ReadFully(Stream input)
        {
            // On any copy failure the method returns null rather than an empty array, so callers
            // get null back.
            byte[] buffer = null;
            try{
               using (MemoryStream ms = new MemoryStream())
               {
                   input.CopyTo(ms);
                   // ToArray returns the whole copied content whatever the input stream's position
                   // was when the copy finished.
                   return ms.ToArray();
               }
             
            }catch(Exception ex){}
            return buffer;
        }

        #endregion


    /// <summary>
    /// Parses the MIME file at filepath and adds each of its attachments to the task as a file
    /// attachment. Each attachment is written first into a tmp folder next to the running assembly.
    /// Those files must stay in place until the task is saved; uploaditemtask deletes every file in
    /// that folder afterwards.
    /// </summary>
    private static void uploadtaskattachment(ref Microsoft.Exchange.WebServices.Data.Task task,string filepath){
        try{

            Write_trace("Entered uploadtaskattachment");

            string tmpfolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            tmpfolder = tmpfolder + "\\tmp";
            // CreateDirectory does nothing when the folder already exists, so repeated restores
            // reuse the same tmp folder.
            System.IO.Directory.CreateDirectory(tmpfolder);

            glib.Email.MimeReader reader = new glib.Email.MimeReader();
            glib.Email.RxMailMessage msg = reader.GetEmail(filepath);




            int cnt=0;


            foreach (System.Net.Mail.Attachment attachment in msg.Attachments)
            {
                try
                {

                    // cnt tracks the foreach position, so Attachments[cnt] is the same attachment
                    // as the loop variable.
                    byte[] arr = ReadFully(msg.Attachments[cnt].ContentStream);
                    // each attachment gets a file of its own, read when the task is saved
                    string attachmentfile = tmpfolder + "\\" + cnt + "-" + Path.GetFileName(attachment.Name);
                    using (BinaryWriter sw = new BinaryWriter(System.IO.File.Open(attachmentfile, FileMode.Create)))
                    {
                        sw.Write(arr);
                        sw.Close();

                    }
                    task.Attachments.AddFileAttachment(Path.GetFileName(attachment.Name), attachmentfile);
                }
                catch (Exception atte)
                {
                Write_trace("Error in adding task attachment "+atte.ToString());
                }
                // cnt is incremented even after a failed attachment, so the index stays in step
                // with the loop.
                cnt++;
            }

            // Media types are compared case-insensitively; each text/plain or text/html view is
            // read by StreamToString, which also closes that view's stream.
            foreach (System.Net.Mail.AlternateView aw in msg.AlternateViews)
            {
                if (string.Compare(aw.ContentType.MediaType, "text/plain", true) == 0)
                {
                    StreamToString(aw.ContentStream);
                }

                if (string.Compare(aw.ContentType.MediaType, "text/html", true) == 0)
                {
                    StreamToString(aw.ContentStream);
                }
            }
        }catch(Exception e){
        Write_trace("Error in uploadattachmenttask "+e.ToString());
        }
    }
		 
		 /// <summary>
		 /// Restores one task. It binds to the id stored in Guid_restore under zipfilename, or else
		 /// makes a new task. Attachments come from the MIME file at path, then fields come from
		 /// taskprop, and the task is saved to folder. deleteditems applies only to a task whose
		 /// stored id could not be bound: that task is saved to the Tasks folder and moved to
		 /// Deleted Items instead. Afterwards every file in the tmp folder is deleted.
		 /// </summary>
		 private static void uploaditemtask(ref ExchangeService service,ref FolderId folder,string path,string zipfilename="",string taskprop="",bool deleteditems=false){
		 try{
		     
                   Write_trace("Entered into uploaditemtask");
		  
		   Task task=null;
		   string s_id=(string )Guid_restore[zipfilename];

		   bool found=false;

		   // found stays false only when an id exists but Bind throws; a missing id creates a new
		   // task and counts as found.
		   if(s_id!=null){
		      try{
		    	   task=Microsoft.Exchange.WebServices.Data.Task.Bind(service,new ItemId(s_id));
			   found=true;
		      }catch(Exception ex){
			 }		  
		   }else{
		      task=new Microsoft.Exchange.WebServices.Data.Task(service);
		      found=true;
		   }

		   if(found==false){
		      task=new Microsoft.Exchange.WebServices.Data.Task(service);
		   }
                   
                   uploadtaskattachment(ref task,path);
                   
                  // An empty taskprop skips field parsing, so the task keeps only what Bind
                  // returned plus any attachments.
                  if(taskprop.Length>0){  
                     create_task(ref task,taskprop);
                   }
                    
		   if(found==false){
		         if(deleteditems==true){
		             try{
		             
		              // The task has to be saved before Delete can move it, because an unsaved
		              // item has no server id to move.
		              task.Save(WellKnownFolderName.Tasks);
		              task.Delete(DeleteMode.MoveToDeletedItems);
		             }catch(Exception exception){
		               Write_trace("Deleted items task creation Error"+exception.ToString());
		             }
		             
		         
		             return;
		         
		         }
		   }
		   
		   try{
		     // Save throws for an item that already exists on the server, such as a bound task.
		     // Update with AutoResolve then writes the changes back, and only when both fail is
		     // the original Save error traced.
		     task.Save(folder);
		   }catch(Exception fg){
		      try{
		          task.Update(ConflictResolutionMode.AutoResolve);
			}catch(Exception fgd){
			Write_trace("Error in uploaditemtask "+fg.ToString());
			}
		   }
		   task=null;
		   
		
		   
		  }catch(Exception ex){
		     Write_trace("Error "+ex.ToString());
		  }
		  
		  
		  
                  // This cleanup runs after the restore whether or not it succeeded, and it
                  // removes every file in tmp, not only this task's attachments.
                  string app_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);   
                   try{
                   app_path=app_path+"\\tmp";
                  if(Directory.Exists(app_path)){
		 	       
		       string [] filename_array=Directory.GetFiles(app_path+"\\","*.*");
			  
		       if(filename_array.Length>0){
		            for(int j=0;j<filename_array.Length;j++){
				 if(System.IO.File.Exists(filename_array[j])){
                                        try{
                                            System.IO.File.Delete(filename_array[j]);

                                        }catch(Exception exx){}
				}
		             }
		       }
		  }
                   }catch(Exception exce){
                   
                   Write_trace("Error in deleting directory in task ::"+app_path);
                   
                   }
		  
		}
		
		
		//for sticky notes creation
		
		private static void create_sticky(ref Microsoft.Exchange.WebServices.Data.EmailMessage email,string xmlprop){
		   
		     try{
		     
		       
		        
		       XmlTextReader xmlFile;
		       
		       
		       xmlFile = new XmlTextReader(new StringReader(xmlprop));//Tis must be a valid XML or there will be exception!
		       // Disabling the resolver stops the reader from fetching external resources named in
		       // the note XML.
		       xmlFile.XmlResolver = null;
		       
		       XmlDocument doc = new XmlDocument();
		       XmlNode node = doc.ReadNode(xmlFile);
		       
		       string color="",height="",width="",top="",left="";
		        
		       // Child names are matched exactly and case-sensitively; a repeated element
		       // overwrites the earlier value, so the last non-empty one wins.
		       foreach (XmlNode cn in node.ChildNodes)
		       {
		        
		          
                          if(cn.Name=="color"){
			       
			       try{
				    
				    string c=cn.FirstChild.Value.ToString();
				    if(c.Length>0){
				      color=c;
				    
				    
				    }
			       }catch(Exception ex){
			       }
			      
			     }
		          
                          
                          if(cn.Name=="height"){
			       
			       try{
				    
				    string c=cn.FirstChild.Value.ToString();
				    if(c.Length>0){
				      
				      height=c;
				    
				    }
			       }catch(Exception ex){
			       }
			      
			     }
			     
			     
			     if(cn.Name=="width"){
			       
			       try{
				    
				    string c=cn.FirstChild.Value.ToString();
				    if(c.Length>0){
				      width=c;
				    
				    }
			       }catch(Exception ex){
			       }
			      
			     }
			     
			     if(cn.Name=="top"){
			       
			       try{
				    
				    string c=cn.FirstChild.Value.ToString();
				    if(c.Length>0){
				      top=c;
				    
				    }
			       }catch(Exception ex){
			       }
			      
			     }
			     
			     
			     if(cn.Name=="left"){
			       
			       try{
				    
				    string c=cn.FirstChild.Value.ToString();
				    if(c.Length>0){
				      left=c;
				    
				    }
			       }catch(Exception ex){
			       }
			      
			     }
                         
		       }
		       
		          
                       Guid PSETID_Note = new Guid("0006200E-0000-0000-C000-000000000046");

                 
                if (color.Length > 0)
                {
                    email.SetExtendedProperty(new ExtendedPropertyDefinition(PSETID_Note, 35584, MapiPropertyType.Integer), Convert.ToInt32(color)); 
                }
             
               if(width.Length>0){
		      email.SetExtendedProperty(new ExtendedPropertyDefinition(PSETID_Note, 35586, MapiPropertyType.Integer), Convert.ToInt32(width));
		 }
		      
               if (height.Length > 0){
		     email.SetExtendedProperty(new ExtendedPropertyDefinition(PSETID_Note, 35587, MapiPropertyType.Integer), Convert.ToInt32(height));
		     
		}     
               if (left.Length > 0){
		     email.SetExtendedProperty(new ExtendedPropertyDefinition(PSETID_Note, 35588, MapiPropertyType.Integer), Convert.ToInt32(left));
		}   
               if (top.Length > 0){
		      email.SetExtendedProperty(new ExtendedPropertyDefinition(PSETID_Note, 35589, MapiPropertyType.Integer), Convert.ToInt32(top));
		}
		    
		    }catch(Exception ex){
		     Write_trace("Error in creating note "+ex.ToString());
		    }
		      
		 
		}
		
		/// <summary>
		/// Restores one sticky note from the backup file at path. It binds to the stored id, or
		/// else creates a new message with class IPM.StickyNote. Note properties from noteprop are
		/// applied, the file's bytes become the message's MIME content, and the note is saved to
		/// folder, falling back to Update.
		/// </summary>
		private static void uploaditemnote(ref ExchangeService service, ref FolderId folder, string path, string zipfilename = "", string noteprop = "")
                {
                    try
                    {

                        Write_trace("Entered into uploaditemnote");

                        EmailMessage emailMessage = null;
                        string s_id = (string)Guid_restore[zipfilename];

                        bool found = false;

                        if (s_id != null)
                        {
                            try
                            {
                                emailMessage = EmailMessage.Bind(service, new ItemId(s_id));
                                found = true;
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                        else
                        {
                            emailMessage = new EmailMessage(service);
                            emailMessage.ItemClass = "IPM.StickyNote";
                            found = true;
                        }

                        if (found == false)
                        {
                            emailMessage = new EmailMessage(service);
                            emailMessage.ItemClass = "IPM.StickyNote";
                        }

                        // A stored id that fails to bind also ends with a new note, so this check
                        // returns only if emailMessage is still null.
                        if (emailMessage == null)
                            return;


                        // Property strings of three characters or fewer are treated as empty and
                        // skipped.
                        if (noteprop.Length > 3)
                        {

                            create_sticky(ref emailMessage, noteprop);
                        }

                        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                        {
                            byte[] buffer = new byte[fs.Length];

                            // Read in the contents of the file
                            int count = (int)fs.Length;
                            int offset = 0;
                            // Read may return fewer bytes than asked for. The loop continues from
                            // offset until the whole length is in the buffer or a read returns 0;
                            // for example, a 10000-byte file read as 4096 then 5904 bytes fills
                            // the buffer in two passes.
                            while (count > 0)
                            {
                                int bytesRead = fs.Read(buffer, offset, count);
                                if (bytesRead == 0)
                                    break;
                                offset += bytesRead;
                                count -= bytesRead;
                            }


                            // The whole file is passed as MIME content labelled UTF-8, so the
                            // restored item takes its body and headers from the backup bytes.
                            emailMessage.MimeContent = new MimeContent("UTF-8", buffer);
                        }


                         ExtendedPropertyDefinition PidTagMessageFlags = new ExtendedPropertyDefinition(0x0E07, MapiPropertyType.Integer);
                         // The integer extended property with tag 0x0E07 is set to 1 before the
                         // save, and the same is done for task requests and meetings.
                         emailMessage.SetExtendedProperty(PidTagMessageFlags, 1);               

                        try{
                        // A failed Save, for instance on a bound existing note, falls back to
                        // Update; the Save error is traced only if Update also fails.
                        emailMessage.Save(folder);

                        }catch(Exception efg){
                            try
                            {  
						  	 emailMessage.Update(ConflictResolutionMode.AutoResolve);
                        	}catch(Exception excp){
				        Write_trace("Error in uploaditemnote "+efg.ToString());
				 	}
                        }
                        emailMessage = null;

                    }
                    catch (Exception ex)
                    {
                        Write_trace("Error in uploaditemnote " + ex.ToString());
                    }

                }
		 
	
		//Meetings creation
		private static string get_itemclass(string filename){
		   
		    try{
		
		  if(filename.EndsWith(".pos.meeting")){
		     
		     return "IPM.Schedule.Meeting.Resp.Pos";
		  }
		  
		   if(filename.EndsWith(".neg.meeting")){
		     
		     return "IPM.Schedule.Meeting.Resp.Neg";
		  }
		  
		   if(filename.EndsWith(".request.meeting")){
		     
		     return "IPM.Schedule.Meeting.Request";
		  }
		  
		   if(filename.EndsWith(".tent.meeting")){
		     
		     return "IPM.Schedule.Meeting.Resp.Tent";
		  }
		  
		  if(filename.EndsWith(".canceled.meeting")){
		     
		     return "IPM.Schedule.Meeting.Canceled";
		  }
		  
		  
		    }catch(Exception ex){}
		    
		    return "IPM.Note";
		}
		
		//get_message class for others
		
		private static string getextra_itemclass(string filename){
		    
		    return "IPM.Note";
		}
		
		/// <summary>
		/// Maps task-request suffixes to message classes. The three specific suffixes are tested
		/// before the bare ".taskrequest", because every one of them also ends in ".taskrequest":
		/// "a.accept.taskrequest" would otherwise map to IPM.TaskRequest. Anything else, or null,
		/// gets IPM.Note.
		/// </summary>
		private static string get_itemclasstask(string filename){
		   
		    try{
		
		  if(filename.EndsWith(".accept.taskrequest")){
		     
		     return "IPM.TaskRequest.Accept";
		  }
		  
		   if(filename.EndsWith(".decline.taskrequest")){
		     
		     return "IPM.TaskRequest.Decline";
		  }
		  
		   if(filename.EndsWith(".update.taskrequest")){
		     
		     return "IPM.TaskRequest.Update";
		  }
		  
		   if(filename.EndsWith(".taskrequest")){
		     
		     return "IPM.TaskRequest";
		  }
		  
		  
		    }catch(Exception ex){}
		    
		    return "IPM.Note";
		}
		 
		 /// <summary>
		 /// Restores one task request from the MIME file at path. The item class comes from the
		 /// file-name suffix through get_itemclasstask, and the item is bound by the stored id or
		 /// created new. The file's bytes become its MIME content, and it is saved to folder,
		 /// falling back to Update.
		 /// </summary>
		 private static void uploaditemtaskrequest(ref ExchangeService service,ref FolderId folder,string path,string zipfilename=""){
		 try{
		     
		    Write_trace("Entered into uploaditemtaskrequest");
		    
		    // The class is worked out from the full path, so only the path's ending counts.
		    string itemclass=get_itemclasstask(path);
		   
		  
		   EmailMessage emailMessage=null;
		   
		   string s_id=(string )Guid_restore[zipfilename];
		   
		 
		   
		   bool found=false;
		   
		   if(s_id!=null){
		      try{
		      		
		   	  emailMessage=EmailMessage.Bind(service,new ItemId(s_id));
			  found=true;
		      }catch(Exception ex){
		      }
		   }else{
		   	  emailMessage=new EmailMessage(service);
		   	 // The class is set only on new messages; a message bound by id keeps its server class
		   	 // until the MIME content replaces its content.
		   	 emailMessage.ItemClass=itemclass;
		   	 found=true;
		   }
		   
  		   if(found==false){
		   	emailMessage=new EmailMessage(service);
		   	emailMessage.ItemClass=itemclass;
		   }
		  
		   if (emailMessage == null)
                            return;
		   
		   // Same chunked read as for notes: the loop fills the buffer until the whole file length
		   // is read or a read returns 0.
		   using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                        {
                            byte[] buffer = new byte[fs.Length];

                            // Read in the contents of the file
                            int count = (int)fs.Length;
                            int offset = 0;
                            while (count > 0)
                            {
                                int bytesRead = fs.Read(buffer, offset, count);
                                if (bytesRead == 0)
                                    break;
                                offset += bytesRead;
                                count -= bytesRead;
                            }


                            emailMessage.MimeContent = new MimeContent("UTF-8", buffer);
                        }

                         ExtendedPropertyDefinition PidTagMessageFlags = new ExtendedPropertyDefinition(0x0E07, MapiPropertyType.Integer);
                         emailMessage.SetExtendedProperty(PidTagMessageFlags, 1);               
		   
		   
		   try{
		   // When Save fails and Update also fails, the Save error is the one traced, since it
		   // names the first failure.
		   emailMessage.Save(folder);
		   }catch(Exception efg){
		      try{
		      emailMessage.Update(ConflictResolutionMode.AutoResolve);
		      }catch(Exception excp){
		      Write_trace("Error in uploaditemtaskrequest "+efg.ToString());
		      }
		   }
		   emailMessage=null;
		   
		  }catch(Exception ex){
		     Write_trace("Error in uploaditemtaskrequest "+ex.ToString());
		  }
		 
		}

		//meeting
		
		private static void uploaditemmeeting(ref ExchangeService service,ref FolderId folder,string path,string zipfilename=""){
		 try{
		     
		     Write_trace("Entered into uploaditemmeeting");
		   string itemclass=get_itemclass(path);
		   
		  
		   EmailMessage emailMessage=null;
		   
		   string s_id=(string )Guid_restore[zipfilename];
		   
		 
		   
		       
		   if(s_id!=null){
		      try{
		      		
		   	  emailMessage=EmailMessage.Bind(service,new ItemId(s_id));
			  
			  
			 
		      }catch(Exception ex){
		      
		     	emailMessage=new EmailMessage(service);
		   	emailMessage.ItemClass=itemclass;
			
		   	 
		   	 
		   	 
		      }
		   }else{
		   	 emailMessage=new EmailMessage(service);
		   	 emailMessage.ItemClass=itemclass;
		   	 
		   	 
		   	 
		   }
		  
		   if (emailMessage == null)
                            return;
		   
		   // The whole backup file is read into memory and set as MIME content, using the same
		   // chunked loop as the other uploads.
		   using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                        {
                            byte[] buffer = new byte[fs.Length];

                            // Read in the contents of the file
                            int count = (int)fs.Length;
                            int offset = 0;
                            while (count > 0)
                            {
                                int bytesRead = fs.Read(buffer, offset, count);
                                if (bytesRead == 0)
                                    break;
                                offset += bytesRead;
                                count -= bytesRead;
                            }


                            emailMessage.MimeContent = new MimeContent("UTF-8", buffer);
                        }

                         ExtendedPropertyDefinition PidTagMessageFlags = new ExtendedPropertyDefinition(0x0E07, MapiPropertyType.Integer);
                         emailMessage.SetExtendedProperty(PidTagMessageFlags, 1);               
		   
		   
		   try{
		   // Update is tried when Save fails, such as for a bound existing meeting; if both fail,
		   // nothing is traced.
		   emailMessage.Save(folder);
		   }catch(Exception efg){
		      try{
		      emailMessage.Update(ConflictResolutionMode.AutoResolve);
		      }catch(Exception excp){}
		   }
		   emailMessage=null;
		   
		  }catch(Exception ex){}
		 
		}
		
		
	  
    }
}
