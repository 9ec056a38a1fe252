/*
 * Restores a soft-deleted file or folder in a collaboration store, both in its MongoDB record and
 * on disk, and returns the outcome as a JSON-serialized ReturnObject. The request JSON chooses the
 * database from the identity type and domain, and then the file record and the workspace (group)
 * that owns it are loaded. A deleted item sits on disk under its original path with "_" plus its
 * record id appended, so restoring it means moving it back and setting its status to Normal. For a
 * folder, every deleted subfolder and file under its path is also restored, parents before
 * children. On success the workspace activity date and folder change time are refreshed and an
 * audit entry is written.
 */
using KHelperFunctions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using Newtonsoft.Json;
using MongoDB.Driver;
using MongoDB.Bson;
using CollaborationDataManager.CollabService;

namespace CollabService
{
	public partial class FileContext
	{
		/// <summary>
		/// Takes a JSON string with FileId, DomainId, Identity, Comment and IdentityType, and
		/// always returns a serialized ReturnObject: the updated FileDoc on success, otherwise an
		/// error message.
		/// </summary>
		private string fnUnDeleteCollabFile(string parameters)
		{
			ReturnObject objReturn;
			try
			{
				// When parsing yields null, the method logs the raw parameters and returns the
				// generic undelete failure.
				dynamic objDynamicForParam = JsonConvert.DeserializeObject(parameters);
				if (objDynamicForParam != null)
				{
					string strFileId = objDynamicForParam.FileId;
					string strDomainName = objDynamicForParam.DomainId;
					string strIdentity = objDynamicForParam.Identity;
					string strComment = objDynamicForParam.Comment;
					int intIdentityType = objDynamicForParam.IdentityType;
					string strError = "";
					// Nothing is read or changed unless settings exist for this domain and
					// identity type.
					if(SettingContext.fnIsSettingAvailable(strDomainName,intIdentityType))
                    {
						string strCollToConnect = string.Empty;
						// Individual users share one fixed database, while organizations and
						// groups get one named after the domain with dots replaced, e.g.
						// "example.org" becomes "example_org". Any other identity type leaves the
						// name empty.
						if (intIdentityType == (int)eIdentityType.Individual)
							strCollToConnect = "individual_users_db";
						else if (intIdentityType == (int)eIdentityType.Organization || intIdentityType == (int)eIdentityType.Group)
							strCollToConnect = strDomainName.Replace('.', '_');
						var mongoClientSettings = CollabConstants.fnGetClientSettings(strCollToConnect);
						var dbClient = new MongoClient(mongoClientSettings);
						var database = dbClient.GetDatabase(strCollToConnect);
						var collFiles = database.GetCollection<FileDoc>("Files");

						// First() throws when no record has this id, and the outer catch turns
						// that into the generic failure result.
						var objOldFile = collFiles.AsQueryable().Where(file => file.Id == strFileId).First();
						//get workspace object
						GroupDoc objGroup = database.GetCollection<GroupDoc>("Groups")
											.AsQueryable().Where(grp => grp.Id == objOldFile.GroupId).First();
						bool blnCanUpdateFile = true;
						if (blnCanUpdateFile)
						{
							//Check undelete type for folder/file
							bool blnIsFolder = false;
							// A trailing backslash on FullPath marks a folder record, and this
							// picks the folder branch.
							if (objOldFile.FullPath.EndsWith("\\"))
							{
								blnIsFolder = true;
							}
							// The status from before the undelete is kept, so the single-file
							// branch can put it back if the disk move fails.
							int intOldStatus = (int)objOldFile.CurrentStatus;
							// Drops the leading character of the stored path before fnDiskPath is
							// applied, e.g. "\Docs\a.txt" becomes "Docs\a.txt".
							string strRelativePath = fnDiskPath(objOldFile.FullPath.Substring(1, objOldFile.FullPath.Length - 1));
							string strWorkspaceName = objGroup.Name;
							string strRootFolderPath = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);
							string strPhysicalFileLocation = string.Empty;
							bool blnIsOperationSuccess = false;
							#region UNDELETE FILE
							if (!blnIsFolder)
							{
								// fnUndeletepath runs on the same parameters first; when it
								// returns false, its error text becomes the result message and
								// nothing is moved.
								if (fnUndeletepath(parameters, out strError))
								{
									///update Current file movement DB Status                                    
									var update = Builders<FileDoc>.Update.Set(file => file.CurrentStatus, (int)eCurrentStatus.Normal).Set(file => file.ModifiedOn, DateTime.UtcNow);
									// For a single file the database is updated before the disk
									// move, and the status is rolled back below if the move does
									// not happen.
									var oResult = collFiles.UpdateOne(file => file.Id == strFileId, update);
									// If the update is not acknowledged, the success flag stays
									// false and the failure result is returned without any disk
									// change.
									if (oResult.IsAcknowledged)
									{
										// Items in the workspace with this fixed name live under
										// "IndividualFiles". All other workspaces resolve under
										// "Collaboration" plus the group's physical folder. The
										// same choice is repeated for each item restored below.
										if (strWorkspaceName == "084c762f9bd04bc68ce56b2d344d2a99")
											strPhysicalFileLocation = Path.Combine(strRootFolderPath
												, strDomainName
												, "IndividualFiles"
												, strRelativePath);
										else
											strPhysicalFileLocation = Path.Combine(strRootFolderPath
												, strDomainName
												, "Collaboration"
												, Common.fnGetPhysicalFolderPath(objGroup)
												, strRelativePath);
										try
										{
											// The deleted copy is the original path with "_" and
											// the record id appended, e.g. "...\Docs\a.txt_<id>".
											string strPhysicalFileLocationToUndelete = strPhysicalFileLocation + "_" + objOldFile.Id;
											if (File.Exists(strPhysicalFileLocationToUndelete))
											{
												// An existing file at the original path is never
												// overwritten; the restore fails instead.
												if (!File.Exists(strPhysicalFileLocation))
												{
													File.Move(strPhysicalFileLocationToUndelete, strPhysicalFileLocation);
													blnIsOperationSuccess = true;
												}
												else
												{
													blnIsOperationSuccess = false;
													strError = "File with same name exist at the location.";
													KHelper.fnCaptureInfoToLogs(GetType().FullName
														+ Environment.NewLine
														+ System.Reflection.MethodBase.GetCurrentMethod().ToString()
														+ Environment.NewLine + "Error : " + strError + ", File: "
														+ strPhysicalFileLocation, false);
												}
											}
											else
											{
												blnIsOperationSuccess = false;
												strError = "Deleted file does not exist.";
												KHelper.fnCaptureInfoToLogs(GetType().FullName
													+ Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()
													+ Environment.NewLine + "Error : " + strError + ", File: " + strPhysicalFileLocationToUndelete, false);
											}
											//or restore old file status in case exception while moving file
											if (!blnIsOperationSuccess)
											{
												// The rollback only resets CurrentStatus, so
												// ModifiedOn keeps the time set by the earlier
												// update.
												var updateRestore = Builders<FileDoc>.Update.Set(file => file.CurrentStatus, intOldStatus);
												var oResultRestore = collFiles.UpdateOne(file => file.Id == strFileId, updateRestore);
											}
										}
										catch (Exception ex)
										{
											blnIsOperationSuccess = false;
											// An exception during the move also rolls back the
											// status and reports the exception message.
											var updateRestore = Builders<FileDoc>.Update.Set(file => file.CurrentStatus, intOldStatus);
											var oResultRestore = collFiles.UpdateOne(file => file.Id == strFileId, updateRestore);
											strError = ex.Message;
											KHelper.fnCaptureInfoToLogs(GetType().FullName
												+ Environment.NewLine
												+ System.Reflection.MethodBase.GetCurrentMethod().ToString()
											  + Environment.NewLine + "Error : " + ex.Message, false);
										}
									}
								}
								else
								{
									blnIsOperationSuccess = false;
									KHelper.fnCaptureInfoToLogs(GetType().FullName
												+ Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()
												+ Environment.NewLine + "Error : " + strError, false);
								}
							}
							#endregion
							#region UNDELETE FOLDER
							else
							{
								// The folder branch starts out successful, and any subfolder or
								// file that fails clears the flag. Items whose renamed copy is not
								// on disk are skipped without changing it.
								blnIsOperationSuccess = true;
								if (fnUndeletepath(parameters, out strError))
								{
									strRelativePath = fnDiskPath(objOldFile.FullPath.Substring(1, objOldFile.FullPath.Length - 1));
									// Does a case-insensitive prefix match on FullPath within the
									// same group, limited to records still marked Deleted. The
									// folder being restored matches itself.
									List<FileDoc> objAllSubFiles = collFiles.AsQueryable().Where(file => file.FullPath.ToLower().StartsWith(objOldFile.FullPath.ToLower())
											&& file.GroupId == objOldFile.GroupId && file.CurrentStatus == (int)eCurrentStatus.Deleted).ToList();
									List<FileDoc> objSubDeletedFolders = new List<FileDoc>();
									///Find all sub folders which are deleted, This also include the folder deleted which we originally call to undelete, no problem in that
									objSubDeletedFolders = objAllSubFiles.FindAll(x => x.FullPath.EndsWith("\\"));
									if (objSubDeletedFolders != null)
									{
										if (objSubDeletedFolders.Count > 0)
										{
											///order it according to folder path lenth to get right oan which are necesaj to undelet first.
											List<FileDoc> objSubDeletedFoldersSequenced = objSubDeletedFolders.OrderBy(folder => folder.FullPath.Length).ToList();
											for (int i = 0; i < objSubDeletedFoldersSequenced.Count; i++)
											{
												FileDoc deletedFolder = objSubDeletedFoldersSequenced[i];
												strRelativePath = fnDiskPath(deletedFolder.FullPath.Substring(1, deletedFolder.FullPath.Length - 1));
												strPhysicalFileLocation = string.Empty; ;
												if (strWorkspaceName == "084c762f9bd04bc68ce56b2d344d2a99")
													strPhysicalFileLocation = Path.Combine(strRootFolderPath
														, strDomainName
														, "IndividualFiles"
														, strRelativePath);
												else
													strPhysicalFileLocation = Path.Combine(strRootFolderPath
														, strDomainName
														, "Collaboration"
														, Common.fnGetPhysicalFolderPath(objGroup)
														, strRelativePath);
												// The trailing separator is trimmed before the
												// suffix is appended, so "...\Docs\" looks for
												// "...\Docs_<id>".
												string strPhysicalFolderLocationToUndelete = strPhysicalFileLocation.TrimEnd('\\', '/') + "_" + deletedFolder.Id;
												if (Directory.Exists(strPhysicalFolderLocationToUndelete))
												{
													try
													{
														if (!Directory.Exists(strPhysicalFileLocation))
														{
															// Unlike the single-file path, folders and files
															// inside a folder are moved on disk first, and only
															// then is their record set to Normal.
															Directory.Move(strPhysicalFolderLocationToUndelete, strPhysicalFileLocation);
															///update Current file movement DB Status                                    
															var update = Builders<FileDoc>.Update.Set(currentFile => currentFile.CurrentStatus,
																(int)eCurrentStatus.Normal).Set(file => file.ModifiedOn, DateTime.UtcNow);
															var oResult = collFiles.UpdateOne(file => file.Id == deletedFolder.Id, update);
															if (!oResult.IsAcknowledged)
															{
																blnIsOperationSuccess = false;
																strError = "Failed to undelete at least one folder in folder.";
															}
															else
															{
																string strCurrentFullPath = deletedFolder.FullPath;
																// A path with exactly two backslashes that ends in
																// one is a top-level folder, e.g. "\Docs\".
																// Restoring such a folder re-indexes the group's
																// top-level folders.
																int intCount = strCurrentFullPath.Where(x => x == '\\').Count();
																if (intCount == 2 && strCurrentFullPath.EndsWith("\\"))
																{
																	GroupContext grpContext = new GroupContext();
																	grpContext.fnIndexGroupForTopLevelfolders(strDomainName, intIdentityType, objGroup);
																}
															}
														}
														else
														{
															blnIsOperationSuccess = false;
															strError = "Failed to undelete at least one folder in folder as folder with same name already exist.";
														}
													}
													catch (Exception ex)
													{
														blnIsOperationSuccess = false;
														strError = ex.Message;
														KHelper.fnCaptureInfoToLogs(GetType().FullName
																	+ Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()
																	 + Environment.NewLine + "Error : " + ex.Message, false);
													}
												}

											}
										}
									}

									///Undelete files in the folder
									foreach (FileDoc deleteFile in objAllSubFiles)
									{
										// Folder records in the same list were handled by the loop
										// above and are skipped here.
										if (!deleteFile.FullPath.EndsWith("\\"))
										{
											strRelativePath = fnDiskPath(deleteFile.FullPath.Substring(1, deleteFile.FullPath.Length - 1));
											strPhysicalFileLocation = string.Empty;
											if (strWorkspaceName == "084c762f9bd04bc68ce56b2d344d2a99")
												strPhysicalFileLocation = Path.Combine(strRootFolderPath
													, strDomainName
													, "IndividualFiles"
													, strRelativePath);
											else
												strPhysicalFileLocation = Path.Combine(strRootFolderPath
												, strDomainName
												, "Collaboration"
												, Common.fnGetPhysicalFolderPath(objGroup)
												, strRelativePath);
											string strPhysicalFileLocationToUndelete = strPhysicalFileLocation + "_" + deleteFile.Id;
											if (File.Exists(strPhysicalFileLocationToUndelete))
											{
												try
												{
													// A file already present at the original name is
													// left untouched, and this item is counted as a
													// failure.
													if (!File.Exists(strPhysicalFileLocation))
													{
														File.Move(strPhysicalFileLocationToUndelete, strPhysicalFileLocation);
														///update Current file movement DB Status                                    
														var update = Builders<FileDoc>.Update.Set(currentFile => currentFile.CurrentStatus
														, (int)eCurrentStatus.Normal).Set(file => file.ModifiedOn, DateTime.UtcNow);
														var oResult = collFiles.UpdateOne(file => file.Id == deleteFile.Id, update);
														if (!oResult.IsAcknowledged)
														{
															blnIsOperationSuccess = false;
															strError = "Failed to undelete at least one file in folder.";
														}
													}
													else
													{
														blnIsOperationSuccess = false;
														strError = "Failed to undelete at least one file in folder as file with same name already exist.";
													}
												}
												catch (Exception ex)
												{
													blnIsOperationSuccess = false;
													strError = ex.Message;
													KHelper.fnCaptureInfoToLogs(GetType().FullName
														+ Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()
														+ Environment.NewLine + "Error : " + ex.Message, false);
												}
											}
										}
									}
								}
								else
								{
									blnIsOperationSuccess = false;
									objReturn = new ReturnObject(false, strError, null);
									KHelper.fnCaptureInfoToLogs(GetType().FullName
																+ Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()
																+ Environment.NewLine + "Error : " + strError, false);
								}
							}
							#endregion
							// A folder undelete counts as successful only if no subfolder or file
							// failed. Items that were already restored stay restored even when the
							// overall result is a failure.
							if (blnIsOperationSuccess)
							{
								#region Send success return
								// Re-reads the record so the returned and audited data show the
								// restored status and ModifiedOn.
								FileDoc objNewFile = collFiles.AsQueryable().Where(file => file.Id == strFileId).First();
								objReturn = new ReturnObject(true, null, objNewFile);
								fnUpdateLastActivityDate(database.DatabaseNamespace.DatabaseName, objNewFile.GroupId);

								//Change The Delete folder changetracking
								adjustFolderChangeTime(objNewFile, strDomainName, intIdentityType, true, mongoClientSettings);
                                #endregion
                                #region Undelete Audit log
								string strActionUsed = "undelete_file";
								if (blnIsFolder)
								{
									strActionUsed = "undelete_folder";
								}
								// The audit entry stores the record before and after the operation
								// as JSON, tagged as a file or folder undelete.
								AuditDoc objAuditEntry = new AuditDoc
								{
									Action = strActionUsed,
									ActionOn = DateTime.UtcNow,
									NewDataJson = objNewFile.ToJson(),
									OldDataJson = objOldFile.ToJson(),
									ActionBy = strIdentity
								};
								AuditContext.fnAddAuditEntryV2(objAuditEntry,database.DatabaseNamespace.DatabaseName, mongoClientSettings);
                                #endregion
                            }
							else
							{
								objReturn = new ReturnObject(false, strError, null);
								KHelper.fnCaptureInfoToLogs(GetType().FullName
												+ Environment.NewLine
												+ System.Reflection.MethodBase.GetCurrentMethod().ToString()
												+ Environment.NewLine + "Error : " + strError, false);
							}
						}
						else
						{
							objReturn = new ReturnObject(false, strError, null);
							KHelper.fnCaptureInfoToLogs(GetType().FullName
												+ Environment.NewLine
												+ System.Reflection.MethodBase.GetCurrentMethod().ToString()
												+ Environment.NewLine + "Error : " + strError, false);
						}
					}
					else
                    {
						// The message combines two localized strings, while the log line names the
						// domain that has no settings.
						objReturn = new ReturnObject(false, LocalString.DllLocalization.Undelete_failed + ". " + LocalString.DllLocalization.Settings_not_available_for_this_domain, null);
						KHelper.fnCaptureInfoToLogs(GetType().FullName
												+ Environment.NewLine
												+ System.Reflection.MethodBase.GetCurrentMethod().ToString()
												+ Environment.NewLine + "Error : Settings not available for this domain" + strDomainName, false);
					}
				}
				else
				{
					objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_undelete, null);
					KHelper.fnCaptureInfoToLogs(GetType().FullName
												+ Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString()
												+ Environment.NewLine + "Could not parse the parameters"
												+ Environment.NewLine + parameters, false);
				}
			}
			catch (Exception ex)
			{
				// Any exception not handled inside, including a missing file or group record, ends
				// here with the generic localized failure.
				objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_undelete_collab_file, null);
				KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex);
			}
			// Every path has set objReturn by this point, so the caller always gets a JSON result
			// and never an exception.
			var returnStr = JsonConvert.SerializeObject(objReturn);
			return returnStr;
		}
	}
}
