/*
 * Keeps uploads of grouped files moving through a set of observable collections, each mirrored to
 * a JSON file, so that pending, retried and unreported work survives a restart. The constructor
 * reloads those files, makes every collection rewrite its file on any change, and re-queues
 * waiting and retry items on the shared background task queues. Each file goes through Upload,
 * which gets cloud-storage policies and tries them in turn. UploadFiles or UploadRetryFiles then
 * removes the file from its queue, reports the per-file result and calls GroupUploadResult. Once a
 * group is finished, its success or failure requests are posted and its records dropped;
 * UploadingFiles and LatestGroupKey describe only the most recent group.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Cvte.Security;
using UploadData;
using UploadService.Business;

namespace UploadService.Upload
{
    /// <summary>
    /// 上传处理器
    /// </summary>
    public class UploadProcessor
    {
        #region  UploadRecord Property

        /// <summary>
        /// 有效队列
        /// </summary>
        public volatile ObservableCollection<GroupValidData> ValidCollection;

        /// <summary>
        /// 上传无效队列
        /// </summary>
        public volatile ObservableCollection<GroupInvalidData> InvalidCollection;

        /// <summary>
        /// 新上传接受队列空间
        /// </summary>
        public volatile ObservableCollection<FileData> ReceivedCollection;

        /// <summary>
        /// 待上传的队列空间
        /// </summary>
        public volatile ObservableCollection<FileData> WaittingCollection;

        /// <summary>
        /// 上传成功队列空间
        /// </summary>
        public volatile ObservableCollection<FileData> SuccessCollection;

        /// <summary>
        /// 上传失败队列空间
        /// </summary>
        public volatile ObservableCollection<FileData> FailedCollection;

        /// <summary>
        /// 上传失败的重试队列空间
        /// </summary>
        public volatile ObservableCollection<FileData> RetryCollection;

        /// <summary>
        /// 记录上传组的状态队列空间
        /// </summary>
        public volatile ObservableCollection<GroupUploadState> GroupStates;

        /// <summary>
        /// 正在上传的文件记录
        /// </summary>
        public static List<UploadingFile> UploadingFiles { get; } = new List<UploadingFile>();

        /// <summary>
        /// Set while GroupUploadResult is sending a group notification, so any call that completes
        /// a group during that time skips notifying; cleared at the end of that block.
        /// </summary>
        private bool _isNotify;

        /// <summary>
        /// Queue for uploads of waiting files. The Lazy creates and starts it on the first access
        /// to Value, and the default Lazy mode runs the factory once even if threads race. Because
        /// it is static, every UploadProcessor instance shares it.
        /// </summary>
        public static readonly Lazy<BoundedBufferTaskQueue<BasicTaskItem>> WaittingUploadCollection =
            new Lazy<BoundedBufferTaskQueue<BasicTaskItem>> (() =>
            {
                var queue = new BoundedBufferTaskQueue<BasicTaskItem>();
                queue.Start();

                return queue;
            });

        /// <summary>
        /// Queue for newly received files, created and started on first use in the same way.
        /// Nothing in this class adds to it, so its items come from callers.
        /// </summary>
        public static readonly Lazy<BoundedBufferTaskQueue<BasicTaskItem>> ReceivedUploadCollection =
            new Lazy<BoundedBufferTaskQueue<BasicTaskItem>>(() =>
            {
                var queue = new BoundedBufferTaskQueue<BasicTaskItem>();
                queue.Start();

                return queue;
            });

        /// <summary>
        /// Queue for second attempts. It is fed by the constructor for reloaded RetryCollection
        /// items and by UploadFiles when a failed file's group asks for a retry.
        /// </summary>
        public static readonly Lazy<BoundedBufferTaskQueue<BasicTaskItem>> RetryUploadCollection =
            new Lazy<BoundedBufferTaskQueue<BasicTaskItem>>(() =>
            {
                var queue = new BoundedBufferTaskQueue<BasicTaskItem>();
                queue.Start();

                return queue;
            });

        /// <summary>
        /// Serialises every snapshot write in RecordData across all paths, so ReceivedCollection
        /// and WaittingCollection, which share one path, never write it at the same time.
        /// </summary>
        private static readonly object WriteLocker = new object();

        /// <summary>
        /// Held by UploadFiles while it removes a finished item from ReceivedCollection or
        /// WaittingCollection.
        /// </summary>
        private static readonly object UploadRemoveLocker = new object();

        /// <summary>
        /// Held by GroupUploadResult while it reads the valid, invalid and queue collections to
        /// decide whether a group is finished.
        /// </summary>
        private static readonly object ResultLocker = new object();

        /// <summary>
        /// Backing field; the progress callback in Upload and GetUploadProgress read it directly
        /// rather than through the property.
        /// </summary>
        private static string _latestGroupKey;

        /// <summary>
        /// 最近创建文件的GroupKey
        /// </summary>
        public static string LatestGroupKey
        {
            get => _latestGroupKey;
            set
            {
                // Assigning the same key again keeps UploadingFiles and its progress. A new key
                // clears the list, because the list only describes the latest group.
                if (_latestGroupKey == value)
                    return;
                _latestGroupKey = value;
                UploadingFiles.Clear();
                Logger.Info("清空上次传输文件组");
            }
        }
        #endregion

        /// <summary>
        /// 响应集合改变（文件更新）的处理函数
        /// </summary>
        /// <param name="o"></param>
        /// <param name="notifyCollectionChangedEventArgs"></param>
        private void OnCollectionChanged(object o, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // Received and waiting files are saved together into the waiting-data file. After a
            // restart, files that were only received come back in WaittingCollection and are
            // re-uploaded with isNewFile false. RecordData takes the snapshot inside its lock.
            _ = RecordData(LogPaths.WaittingData, () =>
            {
                // The combined list is serialised as one FileData collection, the same type the
                // constructor reads back from this path.
                var collection = new ObservableCollection<FileData>();
                foreach (var x in WaittingCollection)
                {
                    collection.Add(x);
                }
                foreach (var x in ReceivedCollection)
                {
                    collection.Add(x);
                }

                return Serializer.ToJson(collection);
            });
        }

        #region HttpService

        /// <summary>
        /// Sends the JSON POST notifications: per-file results, group success, group failure and
        /// cancel.
        /// </summary>
        private readonly Cvte.Net.WebServices.WebService _webService =
            new() { Host = UploadRequests.EduHost };

        /// <summary>
        /// Used only by Upload to send a file's contents to a cloud-storage URL.
        /// </summary>
        private readonly Cvte.Net.WebServices.CStoreUpload.CStoreUploadService _cStoreUploadService =
            new();

        #endregion

        public UploadProcessor()
        {
            try
            {
                // Each persisted file is read through LoadData, so a missing or unreadable file,
                // or JSON that parses to null, yields an empty collection instead of failing
                // construction.
                WaittingCollection = LoadData(nameof(WaittingCollection),
                    () => File.ReadAllText(LogPaths.WaittingData).ToObject<ObservableCollection<FileData>>(),
                    new ObservableCollection<FileData>());
                
                SuccessCollection = LoadData(nameof(SuccessCollection),
                    () => File.ReadAllText(LogPaths.SuccessData).ToObject<ObservableCollection<FileData>>(),
                    new ObservableCollection<FileData>());
                
                FailedCollection = LoadData(nameof(FailedCollection),
                    () => File.ReadAllText(LogPaths.FailedData).ToObject<ObservableCollection<FileData>>(),
                    new ObservableCollection<FileData>());
                
                RetryCollection = LoadData(nameof(RetryCollection),
                    () => File.ReadAllText(LogPaths.RetryData).ToObject<ObservableCollection<FileData>>(),
                    new ObservableCollection<FileData>());
                
                ValidCollection = LoadData(nameof(ValidCollection),
                    () => File.ReadAllText(LogPaths.SuccessUrls).ToObject<ObservableCollection<GroupValidData>>(),
                    new ObservableCollection<GroupValidData>());
                
                InvalidCollection = LoadData(nameof(InvalidCollection),
                    () => File.ReadAllText(LogPaths.FailedUrls).ToObject<ObservableCollection<GroupInvalidData>>(),
                    new ObservableCollection<GroupInvalidData>());
                
                GroupStates = LoadData(nameof(GroupStates),
                    () => File.ReadAllText(LogPaths.GroupUploadResult).ToObject<ObservableCollection<GroupUploadState>>(),
                    new ObservableCollection<GroupUploadState>());
                
                // Starts empty on every start, because its items are persisted inside the
                // waiting-data file.
                ReceivedCollection = new ObservableCollection<FileData>();
                
                // Handlers are attached only after every load, so assigning the loaded collections
                // writes nothing back to disk.
                InitCollection();
                
                //重启后继续上传队列中未完成文件 通知队列中未完成文件
                var collection = new ObservableCollection<FileData>(WaittingCollection);
                foreach (var fileData in collection)
                {
                    WaittingUploadCollection.Value.Add(new BasicTaskItem(async () =>
                    {
                        // false makes UploadFiles remove the finished item from WaittingCollection
                        // rather than ReceivedCollection.
                        await UploadFiles(fileData, false);
                    }));
                }
                var retryCollection = new ObservableCollection<FileData>(RetryCollection);
                foreach (var fileData in retryCollection)
                {
                    RetryUploadCollection.Value.Add(new BasicTaskItem(async () =>
                    {
                        await UploadRetryFiles(fileData);
                    }));
                }
                // Results that were never reported before shutdown are re-sent in the background,
                // successes first and then failures. Each report that succeeds removes its item
                // from the collection it came from.
                _ = Task.Run(async () =>
                {
                    await OldUploadResultNotify(SuccessCollection, true);
                    await OldUploadResultNotify(FailedCollection, false);
                });

                Logger.Info("初始化上传处理类，读取本地文件，上传遗留数据...");

            }
            catch (Exception e)
            {
                Logger.Error($"初始化处理上传类时出错，原因为{e}");
                // Rethrown after logging, so construction fails rather than returning a processor
                // whose collections may still be null.
                throw;
            }
        }

        private void InitCollection()
        {
            // Each handler rewrites that collection's whole file from the sender. The async
            // lambdas are not awaited by the event, so RecordData's lock is what keeps the writes
            // apart.
            ValidCollection.CollectionChanged += async (sender, args) => { await RecordData(LogPaths.SuccessUrls, sender.ToJson); };
            InvalidCollection.CollectionChanged += async (sender, args) => { await RecordData(LogPaths.FailedUrls, sender.ToJson); };
            ReceivedCollection.CollectionChanged += OnCollectionChanged;
            WaittingCollection.CollectionChanged += OnCollectionChanged;
            SuccessCollection.CollectionChanged += async (sender, args) => { await RecordData(LogPaths.SuccessData, sender.ToJson); };
            FailedCollection.CollectionChanged += async (sender, args) => { await RecordData(LogPaths.FailedData, sender.ToJson); };
            RetryCollection.CollectionChanged += async (sender, args) => { await RecordData(LogPaths.RetryData, sender.ToJson); };
            GroupStates.CollectionChanged += async (sender, args) => { await RecordData(LogPaths.GroupUploadResult, sender.ToJson); };
        }

        /// <summary>
        /// 重启后通知之前上传结果，成功则删掉目标文件
        /// </summary>
        /// <param name="collection">成功and失败collection</param>
        /// <param name="isSucceed"></param>
        private async Task OldUploadResultNotify(IReadOnlyCollection<FileData> collection, bool isSucceed)
        {
            if (collection == null)
                return;
            // Copies first, because FileUploadResultNotify removes items from this same collection
            // when a report succeeds.
            var errorCollection = new ObservableCollection<FileData>(collection);
            foreach (var item in errorCollection)
            {
                await FileUploadResultNotify(item, isSucceed);
            }
        }

        /// <summary>
        /// 将接受到的数据记录到本地
        /// </summary>
        /// <param name="path">相应的文件路径</param>
        /// <param name="content">生成写入的文本内容</param>
        private static async Task RecordData(string path, Func<string> content)
        {
            // Each change rewrites the whole file with a full snapshot, taken inside the lock so
            // that the last write holds the latest state. Snapshot and write errors are only
            // logged, so the in-memory state carries on unchanged.
            await Task.Run(() =>
            {
                lock (WriteLocker)
                {
                    try
                    {
                        File.WriteAllText(path, content());
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"将数据记录到本地时出错，原因为{e}");
                    }
                }
            });
        }

        #region 发起Http请求

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="fileData"></param>
        /// <param name="isNewFile">判断文件来自新的collection</param>
        public async Task UploadFiles(FileData fileData, bool isNewFile)
        {
            if (fileData == null)
                return;
            try
            {
                // Upload returns false, without throwing, for a missing file or a rejected upload.
                // Exceptions from the request calls fall through to the catch below.
                var isUploaded = await Upload(fileData).ConfigureAwait(false);
                //移除队列里的数据
                lock (UploadRemoveLocker)
                {
                    try
                    {
                        // isNewFile picks the collection the item came from. Items are matched by
                        // Code rather than by reference, because reloaded items are new objects.
                        var collection = isNewFile ? ReceivedCollection : WaittingCollection;
                        var deleteFileData = collection.FirstOrDefault(data => data.Code == fileData.Code);
                        if (deleteFileData != null)
                        {
                            collection.Remove(deleteFileData);
                            Console.WriteLine(@"Remove receivedData in UploadFiles " + deleteFileData.Code);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(fileData.GroupKey, $"上传完成之后从待上传队列里移除数据时出错，{e}");
                    }
                }

                //组件队列中有失败的数据重新上传
                if (isUploaded)
                {
                    await FileUploadResultNotify(fileData, true);
                    await GroupUploadResult(fileData);
                }
                else if (InvalidCollection.Any(x => x.GroupKey == fileData.GroupKey && x.NeedRetryUpload))
                {
                    RetryCollection.Add(fileData);
                    RetryUploadCollection.Value.Add(new BasicTaskItem(async () =>
                    {
                        await UploadRetryFiles(fileData);
                    }));
                }
                else
                {
                    // A final failure is reported for the file and marks the whole group as
                    // failed, so GroupUploadResult takes the failure path once the group is
                    // finished.
                    await FileUploadResultNotify(fileData, false);
                    var state = GroupStates.FirstOrDefault(state => fileData.GroupKey == state.GroupKey);
                    if (state != null)
                    {
                        state.IsUploadSuccess = false;
                        // Changing a flag on an item raises no CollectionChanged, so the
                        // group-state file is rewritten explicitly.
                        await RecordData(LogPaths.GroupUploadResult, GroupStates.ToJson);
                    }

                    await GroupUploadResult(fileData);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Logger.Error(fileData.GroupKey, $"上传异常 {e}");

                // When the file no longer exists on disk, the item is dropped from every queue, so
                // the group can still count as finished. Otherwise the item stays where it is.
                if (!File.Exists(fileData.FilePath))
                {
                    WaittingCollection.Remove(fileData);
                    RetryCollection.Remove(fileData);
                    ReceivedCollection.Remove(fileData);
                    Logger.Error(fileData.GroupKey, $"{fileData.FilePath} 文件不存在");
                }
                
                // Any exception during the upload marks the group as failed, just as a final
                // upload failure does.
                var state = GroupStates.FirstOrDefault(state => fileData.GroupKey == state.GroupKey);
                if (state != null)
                {
                    state.IsUploadSuccess = false;
                    await RecordData(LogPaths.GroupUploadResult, GroupStates.ToJson);
                }

                await GroupUploadResult(fileData);
            }
        }

        /// <summary>
        /// 上传重试文件
        /// </summary>
        /// <param name="fileData"></param>
        public async Task UploadRetryFiles(FileData fileData)
        {
            if (fileData == null)
                return;

            //上传
            var isRetryUploaded = await Upload(fileData);
            
            //移除队列里该数据
            var data =
                RetryCollection.FirstOrDefault(data => data.Code == fileData.Code);
            // Matched by Code, so a reloaded copy of the item is also removed.
            if (data != null)
            {
                RetryCollection.Remove(data);
            }
            

            //组件队列中有失败的数据
            if (isRetryUploaded)
            {
                await FileUploadResultNotify(fileData, true);
            }
            else
            {
                // As in UploadFiles, a failed retry reports the file and marks the group as
                // failed, rewriting the state file by hand.
                await FileUploadResultNotify(fileData, false);
                var state = GroupStates.FirstOrDefault(state => fileData.GroupKey == state.GroupKey);
                if (state != null)
                {
                    state.IsUploadSuccess = false;
                    await RecordData(LogPaths.GroupUploadResult, GroupStates.ToJson);
                }
            }

            await GroupUploadResult(fileData);
        }

        /// <summary>
        /// 文件组上传结果通知
        /// </summary>
        /// <param name="fileData"></param>
        private async Task GroupUploadResult(FileData fileData)
        {
            if (fileData == null)
                return;
            bool isAllUploaded;

            GroupValidData validData;
            GroupInvalidData invalidData;
            // A group counts as finished only when both its valid and invalid records exist and no
            // file with its GroupKey is left in the retry, received or waiting collections.
            // Example: group G with files A and B; after A finishes while B is still waiting this
            // gives false, and after B is removed it gives true.
            lock (ResultLocker)
            {
                validData = ValidCollection.FirstOrDefault(groupValidData => groupValidData.GroupKey == fileData.GroupKey);
                invalidData =
                    InvalidCollection.FirstOrDefault(groupInvalidData => groupInvalidData.GroupKey == fileData.GroupKey);

                //判断整个文件是否传输完毕
                isAllUploaded = validData != null
                                && invalidData != null
                                && RetryCollection.All(data => data?.GroupKey != fileData.GroupKey)
                                && ReceivedCollection.All(data => data?.GroupKey != fileData.GroupKey)
                                && WaittingCollection.All(data => data?.GroupKey != fileData.GroupKey);
            }


            // The flag is checked outside the lock, and while a notification is awaiting, calls
            // for any group skip notifying.
            if (isAllUploaded && !_isNotify)
            {
                _isNotify = true;

                //判断它是什么数据组并通知
                var groupState = GroupStates.FirstOrDefault(state => fileData.GroupKey == state.GroupKey);
                if (groupState != null)
                {
                    // ValidNotify runs only when no file of the group failed. If its server calls
                    // fail, the else branch sends the failure notification instead.
                    var isUploadSuccess = groupState.IsUploadSuccess;
                    if (isUploadSuccess) isUploadSuccess = await ValidNotify(validData);
                    if (isUploadSuccess)
                    {
                        //删除已经上传完的文件
                        foreach (var t in UploadingFiles.ToArray())
                        {
                            // Deletion covers this group's entries in UploadingFiles, which describes
                            // only the latest group, so an older group's files are kept. It happens
                            // only when the valid record asks for it.
                            if (validData.IsDeleteUploadedFile && t.FileData.GroupKey == validData.GroupKey)
                            {
                                await DeleteFile(t.FileData.FilePath);
                            }
                        }
                    }
                    else
                    {
                        // For a failed group, its entries are dropped from UploadingFiles and its
                        // files are not deleted.
                        UploadingFiles.RemoveAll(t => t.FileData.GroupKey == validData.GroupKey);
                        Logger.Info("清空正在上传且上传失败了的文件组");
                        await InvalidNotify(invalidData);
                    }

                    // The state entry is removed on both paths, so later calls for this group find
                    // no state and send nothing more, even if the notification requests failed.
                    GroupStates.Remove(groupState);
                }

                _isNotify = false;
            }
        }


        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public async Task<bool> Upload(FileData file)
        {
            if (file == null)
                return false;
            if (!File.Exists(file.FilePath))
            {
                Logger.Error(file.GroupKey, "文件不存在:" + file.FilePath);
                return false;
            }
            // FileInfo only feeds the log lines that describe the file's size and creation time.
            var info = new FileInfo(file.FilePath);
            
            //获取云存储文件上传信息
            var uploadInfo = await UploadRequests.GetFileUploadInfo(file);
            // A null upload info skips the loop and ends in failure. Each policy entry is an
            // alternative target: the first successful response returns true, and a failure moves
            // on to the next entry.
            if (uploadInfo != null)
            {
                foreach (var policyEntry in uploadInfo.PolicyList)
                {
                    //向云存储上传文件
                    var request = new Cvte.Net.Http.CStoreUploadFileRequest()
                    {
                        //构建请求实体
                        Url = policyEntry.UploadUrl,
                        FormFields = policyEntry.FormFields,
                        HeaderFields = policyEntry.HeaderFields
                    };
                    // The file's MD5 is recomputed for every policy entry tried.
                    request.Hash = Md5SecurityUtility.GetMd5HashFromFile(file.FilePath);

                    #region 文件上传中跟踪当前序列号

                    // Progress is recorded only while the file belongs to the latest group and
                    // already has an entry in UploadingFiles. Progress<T> invokes the callback on
                    // the captured synchronization context, or on the thread pool when there is
                    // none.
                    var progress = new Progress<Cvte.Net.Http.UploadProgress>(uploadProgress =>
                    {
                        if (_latestGroupKey != file.GroupKey)
                            return;
                        var uploadingFile = UploadingFiles.FirstOrDefault(data => data.FileData.Code == file.Code);
                        if (uploadingFile != null)
                            uploadingFile.UploadingCurrentProgress = uploadProgress.CurrentProgress;
                    });

                    #endregion

                    var response =
                        await _cStoreUploadService.UploadFileAsync(file.FilePath, request, progress).ConfigureAwait(false);
                    //处理响应结果
                    if (response.Success)
                    {
                        Logger.Info(
                            $"{file.GroupKey}组中的文件{file.FilePath}上传成功，文件大小{info.Length}，创建时间{info.CreationTime}");
                        return true;
                    }
                    Logger.Error(file.GroupKey,
                        $"向{policyEntry.UploadUrl}地址上传{file.GroupKey}组中的文件{file.FilePath}失败，原因：{response.Error}");
                }
            }
            // Reached when there are no policies or every entry failed.
            Logger.Error(file.GroupKey,
                $"{file.GroupKey}组中的文件{file.FilePath}上传失败，文件大小{info.Length}，创建时间{info.CreationTime}");
            return false;
        }

        #endregion
        /// <summary>
        /// Static lock shared by every instance, so deletions run one at a time.
        /// </summary>
        private static readonly object DeleteLocker = new object();
        /// <summary>
        /// 上传成功后删除本地文件
        /// </summary>
        /// <param name="filePath"></param>
        private static async Task DeleteFile(string filePath)
        {
            // Runs on the thread pool. Errors are only logged, so a file that cannot be deleted
            // leaves the group's result unchanged. File.Delete does not throw for a file that is
            // already gone.
            await Task.Run(() =>
            {
                lock (DeleteLocker)
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"上传成功后删除本地文件时出错，原因为{e}");
                    }
                }
            });
        }

        /// <summary>
        /// 上传成功之后通知服务器
        /// </summary>
        /// <param name="validData"></param>
        /// <returns></returns>
        private async Task<bool> ValidNotify(GroupValidData validData)
        {
            // No success requests counts as success, but the group's valid and invalid records are
            // then left in place.
            if (validData?.UploadSuccessRequestData == null || validData.UploadSuccessRequestData.Count == 0)
                return true;
            // Requests are sent in ascending Order.
            var requestDataList = validData.UploadSuccessRequestData.OrderBy(x => x.Order).ToList();
            foreach (var requestData in requestDataList)
            {
                // The stopwatch starts before the first post, so the 15000 ms budget includes it.
                var watch = new System.Diagnostics.Stopwatch();
                watch.Start();
                var request = new ValidRequest { Url = requestData.Url, Body = requestData.Body };

                //第一次尝试请求
                var response = await _webService.PostAsync<ValidResponse>(request);
                // HasRequest always holds the outcome of the latest post for that request.
                requestData.HasRequest = response.Success;

                if (!response.Success)
                {
                    var attempt = 1;
                    var maxRetryCount = 5;
                    var timeout = 15000;
                    //重试机制
                    while (!response.Success && attempt < maxRetryCount && watch.ElapsedMilliseconds < timeout)
                    {
                        attempt++;
                        response = await _webService.PostAsync<ValidResponse>(request);
                        requestData.HasRequest = response.Success;
                        if (!response.Success)
                        {
                            var errorInfo = string.Empty;
                            // The server's error body is read only when the failure is a
                            // WebException that carries a response.
                            if (response.Error is WebException webException && webException.Response != null)
                            {
                                using var reader = new StreamReader(webException.Response.GetResponseStream());
                                errorInfo = reader.ReadToEnd();
                            }

                            Logger.Error(validData.GroupKey, $"通知服务器 数据组{validData.GroupKey}上传完成 出现异常\r\n" +
                                                            $"成功状态：{response.Success}\r\n" +
                                                            $"错误状态{response.Error}\r\n" +
                                                            $"详细信息：{errorInfo}");
                        }
                    }
                    //必须按顺序通知的就终止通知
                    if (!response.Success && requestData.MustOrderExecution)
                    {
                        break;
                    }
                }
            }

            // Success needs HasRequest true on every request, including any skipped after a break;
            // those keep whatever value they already had.
            if (requestDataList.All(x => x.HasRequest))
            {
                try
                {
                    // On success the group's valid record and every invalid record with its
                    // GroupKey are removed, and each removal rewrites its file.
                    if (ValidCollection.Contains(validData))
                    {
                        ValidCollection.Remove(validData);
                        Console.WriteLine(@"Remove ValidData in ValidNotify " + validData.GroupKey);
                        //移除无效队列中相应的记录
                        var invalidDatalist = InvalidCollection.Where(groupInvalidData => groupInvalidData.GroupKey == validData.GroupKey).ToList();
                        if (invalidDatalist.Any())
                        {
                            foreach (var invalidData in invalidDatalist)
                            {
                                InvalidCollection.Remove(invalidData);
                                Console.WriteLine(@"Remove InvalidData in ValidNotify " + invalidData.GroupKey);
                            }
                        }
                    }
                    Logger.Info(validData.GroupKey + " 该数据组已全部上传完成且通知给服务器成功");
                    return true;
                }
                catch (Exception e)
                {
                    Logger.Error(validData.GroupKey, $"进行上传成功通知后从队列里移除数据时异常，{e}");
                    // Returning false sends GroupUploadResult down the failure path.
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 上传失败之后通知服务器
        /// </summary>
        /// <param name="invalidData"></param>
        public async Task InvalidNotify(GroupInvalidData invalidData)
        {
            // With no failure requests it returns at once, and the group's records stay in place.
            if (invalidData?.UploadFailedRequestData == null || invalidData.UploadFailedRequestData.Count == 0)
                return;
            var requestDataList = invalidData.UploadFailedRequestData.OrderBy(x => x.Order).ToList();
            foreach (var requestData in requestDataList)
            {
                var request = new InvalidRequest { Url = requestData.Url, Body = requestData.Body };
                // Each failure request is posted once, with no retry loop.
                var response = await _webService.PostAsync<InvalidResponse>(request);
                requestData.HasRequest = response.Success;
                if (!response.Success)
                {
                    var errorInfo = string.Empty;
                    if (response.Error is WebException webException && webException.Response != null)
                    {
                        using var reader = new StreamReader(webException.Response.GetResponseStream());
                        errorInfo = reader.ReadToEnd();
                    }
                    Logger.Error(invalidData.GroupKey, $"通知服务器 数据组{invalidData.GroupKey}上传失败 异常\r\n" +
                                                $"成功状态：{response.Success}\r\n" +
                                                $"错误状态{response.Error}详细信息：{errorInfo}");
                    //必须按顺序通知的就终止通知
                    if (!response.Success && requestData.MustOrderExecution)
                    {
                        break;
                    }
                }
            }

            // As in ValidNotify, the records are removed only when every request's HasRequest is
            // true.
            if (requestDataList.All(x => x.HasRequest))
            {
                try
                {
                    if (InvalidCollection.Contains(invalidData))
                    {
                        // Removes the invalid record and the group's first matching valid record,
                        // and each removal rewrites its file.
                        InvalidCollection.Remove(invalidData);
                        Console.WriteLine(@"Remove InvalidData in InvalidNotify " + invalidData.GroupKey);
                        //移除有效队列中相应的记录
                        var validData = ValidCollection.FirstOrDefault(groupValidData =>
                            groupValidData.GroupKey == invalidData.GroupKey);
                        if (validData != null)
                        {
                            ValidCollection.Remove(validData);
                            Console.WriteLine(@"Remove ValidData in InvalidNotify " + validData.GroupKey);
                        }
                    }
                    Logger.Info(invalidData.GroupKey + " 该数据组上传失败且将结果通知给服务器成功");
                }
                catch (Exception ex)
                {
                    Logger.Error(invalidData.GroupKey, $"上传失败进行无效通知完成之后从队列里移除数据时异常，{ex}");
                    // Rethrown, unlike in ValidNotify, so the exception reaches whoever awaits
                    // GroupUploadResult.
                    throw;
                }
            }
        }

        /// <summary>
        /// 每个文件的上传结果通知
        /// </summary>
        public async Task FileUploadResultNotify(FileData fileData, bool isSucceed)
        {
            if (fileData == null)
                return;
            #region 通知文件上传结果

            // Posts one file's outcome, identified by its Code, to the file's own result URL.
            var request = new UploadResultRequest
            {
                Url = fileData.UploadResultUrl,
                Code = fileData.Code,
                IsSucceed = isSucceed
            };
            var response = await _webService.PostAsync<UploadResultResponse>(request);
            // SuccessCollection and FailedCollection hold results still to be reported. A
            // successful post removes the matching item; a failed post adds the file unless an
            // item with the same Code is already there, so the constructor re-sends it after the
            // next restart.
            lock (ResultRemoveLocker)
            {
                try
                {
                    var collection = isSucceed ? SuccessCollection : FailedCollection;
                    var removeFileData = collection.FirstOrDefault(data => data.Code == fileData.Code);
                    if (response.Success)
                    {
                        if (removeFileData != null)
                        {
                            collection.Remove(removeFileData);
                            Console.WriteLine(@"Remove FileData in ResultNotify " + fileData.Code);
                        }
                        // Returning inside the lock skips the error logging below.
                        return;
                    }

                    if (removeFileData == null)
                        collection.Add(fileData);
                    Logger.Error(fileData.GroupKey, "通知服务器文件上传结果时出错:" + response.Message);
                }
                catch (Exception e)
                {
                    Logger.Error(fileData.GroupKey, $"通知结果完成时Remove数据出错，{e}");
                }
            }

            // Reached after a failed post, or after an exception while the collection was being
            // updated.
            var errorInfo = string.Empty;
            if (response.Error is WebException webException && webException.Response != null)
            {
                using var reader = new StreamReader(webException.Response.GetResponseStream());
                errorInfo = reader.ReadToEnd();
            }
            Logger.Error(fileData.GroupKey, $"通知服务器 单个文件{fileData.GroupKey}上传结果 异常\r\n" +
                                            $"成功状态：{response.Success}\r\n" +
                                            $"错误状态{response.Error}\r\n" +
                                            $"详细信息：{errorInfo}");

            #endregion
        }

        /// <summary>
        /// 取消后通知服务器
        /// </summary>
        public async Task CancelNotifyAsync(string groupKey)
        {
            // Cancel requests live on the group's invalid record. Without any, nothing is posted
            // and the record stays.
            var invalidData =
                InvalidCollection.FirstOrDefault(groupInvalidData => groupInvalidData.GroupKey == groupKey);
            if (invalidData?.CancelUploadRequestData == null || invalidData.CancelUploadRequestData.Count == 0)
                return;
            var requestDataList = invalidData.CancelUploadRequestData.OrderBy(x => x.Order).ToList();
            foreach (var requestData in requestDataList)
            {
                var request = new CancelRequest { Url = requestData.Url, Body = requestData.Body };
                var response = await _webService.PostAsync<CancelResponse>(request);
                requestData.HasRequest = response.Success;
                if (!response.Success)
                {
                    var errorInfo = string.Empty;
                    if (response.Error is WebException webException && webException.Response != null)
                    {
                        using var reader = new StreamReader(webException.Response.GetResponseStream());
                        errorInfo = reader.ReadToEnd();
                    }
                    Logger.Error(groupKey, $"通知服务器 {groupKey}取消上传 异常\r\n" +
                                    $"成功状态：{response.Success}\r\n" +
                                    $"错误状态{response.Error}详细信息：{errorInfo}");
                }

                // Stops at a failed request marked MustOrderExecution; other failures only log and
                // continue.
                if (!response.Success && requestData.MustOrderExecution)
                {
                    break;
                }
            }

            try
            {
                // Unlike the success and failure paths, the invalid record is removed whatever the
                // responses were, and the valid record is left.
                InvalidCollection.Remove(invalidData);
                Console.WriteLine(@"Remove InvalidData in CancelNotifyAsync " + invalidData.GroupKey);
            }
            catch (Exception e)
            {
                Logger.Error(invalidData.GroupKey, $"取消上传时从无效队列里移除数据出错，{e}");
                throw;
            }
        }

        /// <summary>
        /// 调用取消上传时获取进度
        /// </summary>
        /// <returns></returns>
        public int GetUploadProgress(string groupKey)
        {
            // Returns -1 unless groupKey is the latest group and UploadingFiles is non-empty with
            // its first entry in that group.
            if (_latestGroupKey != groupKey || !UploadingFiles.Any() || UploadingFiles[0].FileData.GroupKey != groupKey)
            {
                Logger.Info("文件组" + groupKey + "上传失败");
                return -1;
            }

            Logger.Info($"正在上传文件组内文件个数为" + UploadingFiles.Count + "个");

            // A missing valid record is taken to mean the group is done, because ValidNotify
            // removes the record after a successful notification.
            if (ValidCollection.All(groupValidData => groupValidData.GroupKey != groupKey))
            {
                Logger.Info("文件组" + groupKey + "上传完毕，上传进度为100%");
                return 100;
            }
            //计算进度
            long groupUploadedSize = 0;
            long groupTotalSize = 0;
            // Sums the current and total progress values of every entry in UploadingFiles.
            foreach (var file in UploadingFiles)
            {
                groupUploadedSize += file.UploadingCurrentProgress;
                groupTotalSize += file.UploadingTotalProgress;
            }

            // No known totals gives 0 and avoids dividing by zero.
            if (groupTotalSize == 0)
            {
                Logger.Info("文件组" + groupKey + "上传进度为0%");
                return 0;
            }

            // Example: 30 of 120 gives 25. 119.6 of 120 rounds to 100 but is capped at 99, so 100
            // only ever comes from the branch above.
            double roundedNumber = Math.Round((double)groupUploadedSize / groupTotalSize * 100);
            var integerResult = (int)Math.Min(99, roundedNumber);
            Logger.Info($"文件组{groupKey}上传进度为{integerResult}%");
            return integerResult;
        }
        /// <summary>
        /// Static lock used by FileUploadResultNotify around its collection update, shared by all
        /// instances.
        /// </summary>
        private static readonly object ResultRemoveLocker = new object();

        /// <summary>
        /// Returns defaultValue when action returns null or throws. Only the thrown case is logged,
        /// tagged with the given name.
        /// </summary>
        internal static T LoadData<T>(string tag, Func<T> action, T defaultValue) where T : class
        {
            try
            {
                return action.Invoke() ?? defaultValue;
            }
            catch (Exception e)
            {
                Logger.Error($"解析{tag}失败：{e.Message}");
                return defaultValue;
            }
        }
    }
}
