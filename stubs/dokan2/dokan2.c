/*
 * Stand-in for the Dokany library (dokan2.dll) on Linux, built on libfuse3.
 *
 * It is not Dokany: it exports only the dokan2 functions that DokanNet calls for DokanVFS and
 * does their work with FUSE. Drive "X:\" is mounted at the folder $DOKAN_MOUNT_ROOT/X (default
 * /tmp/dokan/X), and each FUSE request becomes the DOKAN_OPERATIONS calls that Dokany makes.
 */
#define FUSE_USE_VERSION 31
#include <fuse.h>
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mount.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <uchar.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef uint32_t NTSTATUS;
enum { STATUS_SUCCESS = 0, WAIT_TIMEOUT = 258, INFINITE = 0xFFFFFFFF };
enum { DOKAN_SUCCESS = 0, DOKAN_MOUNT_ERROR = -5, DOKAN_MOUNT_POINT_ERROR = -6 };
enum { FILE_SUPERSEDE, FILE_OPEN, FILE_CREATE, FILE_OPEN_IF, FILE_OVERWRITE, FILE_OVERWRITE_IF };
enum { FILE_DIRECTORY_FILE = 0x1, FILE_NON_DIRECTORY_FILE = 0x40 };
enum { FILE_ATTRIBUTE_READONLY = 0x1, FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80 };
#define FILE_READ_DATA 0x1u
#define FILE_READ_ATTRIBUTES 0x80u
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define FILE_SHARE_ALL 0x7u

#pragma pack(push, 4)
typedef struct {
    uint16_t Version;
    uint8_t SingleThread;
    uint32_t Options;
    uint64_t GlobalContext;
    const char16_t *MountPoint;
    const char16_t *UNCName;
    uint32_t Timeout;
    /* The sizes and the volume security descriptor that follow are not read here. */
} DOKAN_OPTIONS;

typedef struct {
    int64_t Context; /* DokanNet's own: zeroed on open, never touched after */
    uint64_t DokanContext;
    DOKAN_OPTIONS *DokanOptions;
    void *ProcessingContext;
    uint32_t ProcessId;
    uint8_t IsDirectory, DeletePending, PagingIo, SynchronousIo, Nocache, WriteToEndOfFile;
} DOKAN_FILE_INFO;

typedef struct { uint32_t Low, High; } FILETIME;

typedef struct {
    uint32_t Attributes;
    FILETIME Creation, LastAccess, LastWrite;
    uint32_t VolumeSerial, SizeHigh, SizeLow;
    int32_t Links;
    uint32_t IndexHigh, IndexLow;
} BY_HANDLE_FILE_INFORMATION;

typedef struct {
    uint32_t Attributes;
    FILETIME Creation, LastAccess, LastWrite;
    uint32_t SizeHigh, SizeLow, Reserved0, Reserved1;
    char16_t FileName[260];
} WIN32_FIND_DATAW;
#pragma pack(pop)

typedef int64_t (*FillFindData)(const WIN32_FIND_DATAW *, DOKAN_FILE_INFO *);
typedef const char16_t *Name;

typedef struct {
    NTSTATUS (*ZwCreateFile)(Name, void *, uint32_t, uint32_t, uint32_t, uint32_t, uint32_t, DOKAN_FILE_INFO *);
    void (*Cleanup)(Name, DOKAN_FILE_INFO *);
    void (*CloseFile)(Name, DOKAN_FILE_INFO *);
    NTSTATUS (*ReadFile)(Name, void *, uint32_t, int32_t *, int64_t, DOKAN_FILE_INFO *);
    NTSTATUS (*WriteFile)(Name, const void *, uint32_t, int32_t *, int64_t, DOKAN_FILE_INFO *);
    void *FlushFileBuffers;
    NTSTATUS (*GetFileInformation)(Name, BY_HANDLE_FILE_INFORMATION *, DOKAN_FILE_INFO *);
    NTSTATUS (*FindFiles)(Name, FillFindData, DOKAN_FILE_INFO *);
    void *FindFilesWithPattern, *SetFileAttributes, *SetFileTime, *DeleteFile, *DeleteDirectory, *MoveFile;
    NTSTATUS (*SetEndOfFile)(Name, int64_t, DOKAN_FILE_INFO *);
    void *SetAllocationSize, *LockFile, *UnlockFile;
    NTSTATUS (*GetDiskFreeSpace)(int64_t *, int64_t *, int64_t *, DOKAN_FILE_INFO *);
    NTSTATUS (*GetVolumeInformation)(char16_t *, uint32_t, uint32_t *, uint32_t *, uint32_t *, char16_t *, uint32_t,
                                     DOKAN_FILE_INFO *);
    NTSTATUS (*Mounted)(Name, DOKAN_FILE_INFO *);
    NTSTATUS (*Unmounted)(DOKAN_FILE_INFO *);
    void *GetFileSecurity, *SetFileSecurity, *FindStreams;
} DOKAN_OPERATIONS;

/* One mounted drive: the handle that DokanNet holds. */
struct drive {
    int letter;
    char path[PATH_MAX];
    DOKAN_OPTIONS *options;
    DOKAN_OPERATIONS ops;
    struct fuse *fuse;
    pthread_t thread;
    int closed, waiters; /* guarded by lock */
};

/* An open file or folder, from ZwCreateFile to CloseFile. */
struct handle {
    DOKAN_FILE_INFO info;
    char16_t *name;
};

struct wait {
    struct drive *drive;
    void (*callback)(void *, int);
    void *state;
    uint32_t ms;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t closed_changed = PTHREAD_COND_INITIALIZER;
static struct drive *drives[26];

/* The listing that FindFiles fills goes to the FUSE buffer of the thread that asked for it. */
static __thread void *fill_buffer;
static __thread fuse_fill_dir_t fill_dir;

/* UTF-8 to UTF-16; with dokan_path, "/a/b" becomes "\a\b". */
static char16_t *to_wide(const char *s, int dokan_path)
{
    char16_t *out = malloc((strlen(s) + 1) * sizeof(char16_t)), *o = out;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            *o++ = 0xD800 | ((c - 0x10000) >> 10);
            *o++ = 0xDC00 | (c & 0x3FF);
        } else {
            *o++ = dokan_path && c == '/' ? '\\' : c;
        }
    }
    *o = 0;
    return out;
}

static void to_utf8(const char16_t *w, size_t count, char *out, size_t size)
{
    size_t n = 0;
    for (size_t i = 0; i < count && w[i] && n + 5 < size; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) {
            out[n++] = c;
        } else if (c < 0x800) {
            out[n++] = 0xC0 | c >> 6;
            out[n++] = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            out[n++] = 0xE0 | c >> 12;
            out[n++] = 0x80 | (c >> 6 & 0x3F);
            out[n++] = 0x80 | (c & 0x3F);
        } else {
            out[n++] = 0xF0 | c >> 18;
            out[n++] = 0x80 | (c >> 12 & 0x3F);
            out[n++] = 0x80 | (c >> 6 & 0x3F);
            out[n++] = 0x80 | (c & 0x3F);
        }
    }
    out[n] = 0;
}

static int to_errno(NTSTATUS status)
{
    switch (status) {
    case STATUS_SUCCESS: return 0;
    case 0xC0000034: case 0xC000003A: return -ENOENT;
    case 0xC0000022: return -EACCES;
    case 0xC0000035: return -EEXIST;
    case 0xC0000002: return -ENOSYS;
    default: return -EIO;
    }
}

/* FUSE names the requesting thread; Dokany hands on its process, the thread group. */
static uint32_t requester(void)
{
    struct fuse_context *context = fuse_get_context();
    if (!context || context->pid <= 0)
        return getpid();
    char path[64], line[256];
    snprintf(path, sizeof path, "/proc/%d/status", (int)context->pid);
    uint32_t pid = context->pid;
    FILE *status = fopen(path, "r");
    if (status) {
        while (fgets(line, sizeof line, status))
            if (sscanf(line, "Tgid: %u", &pid) == 1)
                break;
        fclose(status);
    }
    return pid;
}

static struct drive *current(void)
{
    return fuse_get_context()->private_data;
}

static void init_info(DOKAN_FILE_INFO *info, struct drive *d, uint32_t pid)
{
    memset(info, 0, sizeof *info);
    info->DokanOptions = d->options;
    info->ProcessId = pid;
}

static int open_handle(const char *path, uint32_t access, uint32_t disposition, uint32_t options, struct handle *h)
{
    static char security_context[64];
    struct drive *d = current();
    init_info(&h->info, d, requester());
    h->info.IsDirectory = (options & FILE_DIRECTORY_FILE) != 0;
    h->name = to_wide(path, 1);
    int err = to_errno(d->ops.ZwCreateFile(h->name, security_context, access, FILE_ATTRIBUTE_NORMAL, FILE_SHARE_ALL,
                                           disposition, options, &h->info));
    if (err)
        free(h->name);
    return err;
}

static void close_handle(struct handle *h)
{
    struct drive *d = current();
    d->ops.Cleanup(h->name, &h->info);
    d->ops.CloseFile(h->name, &h->info);
    free(h->name);
}

/* A request on an open file is made by whoever asks now, not by its opener. */
static struct handle *handle_of(struct fuse_file_info *fi)
{
    struct handle *h = (struct handle *)(uintptr_t)fi->fh;
    h->info.ProcessId = requester();
    return h;
}

static struct timespec to_timespec(FILETIME t)
{
    uint64_t ticks = (uint64_t)t.High << 32 | t.Low;
    struct timespec ts = {0, 0};
    if (ticks)
        ts = (struct timespec){(time_t)(ticks / 10000000) - 11644473600LL, (long)(ticks % 10000000) * 100};
    return ts;
}

static void fill_stat(struct stat *st, uint32_t attributes, uint32_t high, uint32_t low, FILETIME creation,
                      FILETIME access, FILETIME write)
{
    memset(st, 0, sizeof *st);
    int directory = attributes & FILE_ATTRIBUTE_DIRECTORY;
    st->st_mode = directory ? S_IFDIR | 0755 : S_IFREG | 0644;
    if (attributes & FILE_ATTRIBUTE_READONLY)
        st->st_mode &= ~0222;
    st->st_nlink = directory ? 2 : 1;
    st->st_uid = getuid();
    st->st_gid = getgid();
    st->st_size = (off_t)((uint64_t)high << 32 | low);
    st->st_blksize = 4096;
    st->st_blocks = (st->st_size + 511) / 512;
    st->st_ctim = to_timespec(creation);
    st->st_atim = to_timespec(access);
    st->st_mtim = to_timespec(write);
}

static void *dk_init(struct fuse_conn_info *conn, struct fuse_config *cfg)
{
    (void)conn;
    /* Nothing is cached by the kernel, so a change made by the VFS shows at once. */
    cfg->entry_timeout = cfg->attr_timeout = cfg->negative_timeout = 0;
    cfg->direct_io = 1;
    return current();
}

static int dk_getattr(const char *path, struct stat *st, struct fuse_file_info *fi)
{
    (void)fi;
    struct handle h;
    int err = open_handle(path, FILE_READ_ATTRIBUTES, FILE_OPEN, 0, &h);
    if (err)
        return err;
    BY_HANDLE_FILE_INFORMATION bh = {0};
    err = to_errno(current()->ops.GetFileInformation(h.name, &bh, &h.info));
    close_handle(&h);
    if (!err)
        fill_stat(st, bh.Attributes, bh.SizeHigh, bh.SizeLow, bh.Creation, bh.LastAccess, bh.LastWrite);
    return err;
}

static int64_t fill_entry(const WIN32_FIND_DATAW *data, DOKAN_FILE_INFO *info)
{
    (void)info;
    char name[1040];
    struct stat st;
    to_utf8(data->FileName, 260, name, sizeof name);
    fill_stat(&st, data->Attributes, data->SizeHigh, data->SizeLow, data->Creation, data->LastAccess, data->LastWrite);
    fill_dir(fill_buffer, name, &st, 0, 0);
    return 0;
}

static int dk_readdir(const char *path, void *buf, fuse_fill_dir_t filler, off_t offset, struct fuse_file_info *fi,
                      enum fuse_readdir_flags flags)
{
    (void)offset, (void)fi, (void)flags;
    struct handle h;
    int err = open_handle(path, FILE_READ_DATA, FILE_OPEN, FILE_DIRECTORY_FILE, &h);
    if (err)
        return err;
    filler(buf, ".", NULL, 0, 0);
    filler(buf, "..", NULL, 0, 0);
    fill_buffer = buf;
    fill_dir = filler;
    err = to_errno(current()->ops.FindFiles(h.name, fill_entry, &h.info));
    close_handle(&h);
    return err;
}

static int open_file(const char *path, int flags, struct fuse_file_info *fi)
{
    int mode = flags & O_ACCMODE;
    uint32_t access = (mode != O_WRONLY ? GENERIC_READ : 0) | (mode != O_RDONLY ? GENERIC_WRITE : 0);
    uint32_t disposition = !(flags & O_CREAT) ? (flags & O_TRUNC ? FILE_OVERWRITE : FILE_OPEN)
                           : flags & O_EXCL   ? FILE_CREATE
                           : flags & O_TRUNC  ? FILE_OVERWRITE_IF
                                              : FILE_OPEN_IF;
    struct handle *h = malloc(sizeof *h);
    int err = open_handle(path, access, disposition, FILE_NON_DIRECTORY_FILE, h);
    if (err) {
        free(h);
        return err;
    }
    fi->fh = (uintptr_t)h;
    fi->direct_io = 1;
    return 0;
}

static int dk_open(const char *path, struct fuse_file_info *fi)
{
    return open_file(path, fi->flags, fi);
}

static int dk_create(const char *path, mode_t mode, struct fuse_file_info *fi)
{
    (void)mode;
    return open_file(path, fi->flags | O_CREAT, fi);
}

static int dk_release(const char *path, struct fuse_file_info *fi)
{
    (void)path;
    struct handle *h = handle_of(fi);
    close_handle(h);
    free(h);
    return 0;
}

static int dk_read(const char *path, char *buf, size_t size, off_t offset, struct fuse_file_info *fi)
{
    (void)path;
    struct handle *h = handle_of(fi);
    int32_t read = 0;
    int err = to_errno(current()->ops.ReadFile(h->name, buf, (uint32_t)size, &read, offset, &h->info));
    return err ? err : read;
}

static int dk_write(const char *path, const char *buf, size_t size, off_t offset, struct fuse_file_info *fi)
{
    (void)path;
    struct handle *h = handle_of(fi);
    int32_t written = 0;
    int err = to_errno(current()->ops.WriteFile(h->name, buf, (uint32_t)size, &written, offset, &h->info));
    return err ? err : written;
}

static int dk_truncate(const char *path, off_t size, struct fuse_file_info *fi)
{
    if (fi) {
        struct handle *h = handle_of(fi);
        return to_errno(current()->ops.SetEndOfFile(h->name, size, &h->info));
    }
    struct handle h;
    int err = open_handle(path, GENERIC_WRITE, FILE_OPEN, FILE_NON_DIRECTORY_FILE, &h);
    if (err)
        return err;
    err = to_errno(current()->ops.SetEndOfFile(h.name, size, &h.info));
    close_handle(&h);
    return err;
}

static int dk_statfs(const char *path, struct statvfs *sv)
{
    (void)path;
    DOKAN_FILE_INFO info;
    init_info(&info, current(), requester());
    int64_t available = 0, total = 0, free_bytes = 0;
    int err = to_errno(current()->ops.GetDiskFreeSpace(&available, &total, &free_bytes, &info));
    memset(sv, 0, sizeof *sv);
    sv->f_bsize = sv->f_frsize = 4096;
    sv->f_blocks = total / 4096;
    sv->f_bfree = free_bytes / 4096;
    sv->f_bavail = available / 4096;
    sv->f_namemax = 255;
    return err;
}

static const struct fuse_operations fuse_ops = {
    .init = dk_init,
    .getattr = dk_getattr,
    .readdir = dk_readdir,
    .open = dk_open,
    .create = dk_create,
    .release = dk_release,
    .read = dk_read,
    .write = dk_write,
    .truncate = dk_truncate,
    .statfs = dk_statfs,
};

/* Lazy, so that the call returns at once; the connection ends when the last open file closes. */
static void unmount_folder(const char *path)
{
    if (geteuid() == 0) {
        umount2(path, MNT_DETACH);
        return;
    }
    extern char **environ;
    char *argv[] = {"fusermount3", "-u", "-z", "-q", "--", (char *)path, NULL};
    pid_t pid;
    if (posix_spawnp(&pid, "fusermount3", NULL, NULL, argv, environ) == 0)
        waitpid(pid, NULL, 0);
}

static void *serve(void *arg)
{
    struct drive *d = arg;
    DOKAN_FILE_INFO info;
    init_info(&info, d, getpid());
    char16_t *mount_point = to_wide(d->path, 0);
    /* A mount that the VFS could not report is not kept. */
    if (d->ops.Mounted(mount_point, &info) == STATUS_SUCCESS)
        fuse_loop_mt(d->fuse, 0);
    free(mount_point);
    fuse_unmount(d->fuse);
    d->ops.Unmounted(&info);
    fuse_destroy(d->fuse);
    pthread_mutex_lock(&lock);
    d->closed = 1;
    if (drives[d->letter] == d)
        drives[d->letter] = NULL;
    pthread_cond_broadcast(&closed_changed);
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* Waits until the drive closes or ms pass; returns whether it closed. Called with lock held. */
static int wait_closed(struct drive *d, uint32_t ms)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += ms / 1000;
    deadline.tv_nsec += (long)(ms % 1000) * 1000000;
    if (deadline.tv_nsec >= 1000000000) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000;
    }
    while (!d->closed) {
        if (ms == INFINITE)
            pthread_cond_wait(&closed_changed, &lock);
        else if (pthread_cond_timedwait(&closed_changed, &lock, &deadline) == ETIMEDOUT)
            break;
    }
    return d->closed;
}

EXPORT void DokanInit(void) {}

EXPORT void DokanShutdown(void) {}

EXPORT int DokanCreateFileSystem(DOKAN_OPTIONS *options, DOKAN_OPERATIONS *operations, void **handle)
{
    *handle = NULL;
    char letter[8];
    to_utf8(options->MountPoint, 1, letter, sizeof letter);
    if (!isalpha((unsigned char)letter[0]))
        return DOKAN_MOUNT_POINT_ERROR;

    struct drive *d = calloc(1, sizeof *d);
    d->letter = toupper((unsigned char)letter[0]) - 'A';
    d->options = options;
    d->ops = *operations;
    const char *root = getenv("DOKAN_MOUNT_ROOT");
    root = root && *root ? root : "/tmp/dokan";
    mkdir(root, 0755);
    snprintf(d->path, sizeof d->path, "%s/%c", root, 'A' + d->letter);
    mkdir(d->path, 0755);

    /* The mount is named after the volume: its label as fsname, its file system as subtype. */
    char16_t label[256] = {0}, fs_name[256] = {0};
    uint32_t serial = 0, max_component = 0, flags = 0;
    DOKAN_FILE_INFO info;
    init_info(&info, d, getpid());
    d->ops.GetVolumeInformation(label, 256, &serial, &max_component, &flags, fs_name, 256, &info);
    char label8[512], fs_name8[512], mount_options[1200];
    to_utf8(label, 256, label8, sizeof label8);
    to_utf8(fs_name, 256, fs_name8, sizeof fs_name8);
    snprintf(mount_options, sizeof mount_options, "fsname=%s,subtype=%s", label8, fs_name8);
    char *argv[] = {"dokan2", "-o", mount_options, NULL};
    struct fuse_args args = FUSE_ARGS_INIT(3, argv);

    /* A folder that is already a mount point is a drive letter in use. */
    struct stat folder, parent;
    pthread_mutex_lock(&lock);
    int in_use = drives[d->letter] || stat(d->path, &folder) != 0 || stat(root, &parent) != 0 ||
                 folder.st_dev != parent.st_dev;
    d->fuse = in_use ? NULL : fuse_new(&args, &fuse_ops, sizeof fuse_ops, d);
    if (d->fuse && fuse_mount(d->fuse, d->path) != 0) {
        fuse_destroy(d->fuse);
        d->fuse = NULL;
    }
    if (d->fuse)
        drives[d->letter] = d;
    pthread_mutex_unlock(&lock);
    fuse_opt_free_args(&args);
    if (!d->fuse) {
        free(d);
        return DOKAN_MOUNT_ERROR;
    }

    pthread_create(&d->thread, NULL, serve, d);
    *handle = d;
    return DOKAN_SUCCESS;
}

EXPORT int DokanIsFileSystemRunning(void *handle)
{
    struct drive *d = handle;
    pthread_mutex_lock(&lock);
    int running = !d->closed;
    pthread_mutex_unlock(&lock);
    return running;
}

EXPORT uint32_t DokanWaitForFileSystemClosed(void *handle, uint32_t ms)
{
    pthread_mutex_lock(&lock);
    int closed = wait_closed(handle, ms);
    pthread_mutex_unlock(&lock);
    return closed ? 0 : WAIT_TIMEOUT;
}

static void *run_wait(void *arg)
{
    struct wait *w = arg;
    pthread_mutex_lock(&lock);
    int closed = wait_closed(w->drive, w->ms);
    /* Released before the callback, which may go on to close the handle itself. */
    w->drive->waiters--;
    pthread_cond_broadcast(&closed_changed);
    pthread_mutex_unlock(&lock);
    w->callback(w->state, !closed);
    free(w);
    return NULL;
}

EXPORT int DokanRegisterWaitForFileSystemClosed(void *handle, void **wait_handle, void (*callback)(void *, int),
                                                void *state, uint32_t ms)
{
    struct wait *w = malloc(sizeof *w);
    *w = (struct wait){handle, callback, state, ms};
    *wait_handle = w;
    pthread_mutex_lock(&lock);
    w->drive->waiters++;
    pthread_mutex_unlock(&lock);
    pthread_t thread;
    pthread_create(&thread, NULL, run_wait, w);
    pthread_detach(thread);
    return 1;
}

/* Called from inside the wait's own callback, after which the wait thread frees it. */
EXPORT int DokanUnregisterWaitForFileSystemClosed(void *wait_handle, int wait_for_callbacks)
{
    (void)wait_handle, (void)wait_for_callbacks;
    return 1;
}

EXPORT int DokanRemoveMountPoint(const char16_t *mount_point)
{
    char letter[8];
    to_utf8(mount_point, 1, letter, sizeof letter);
    int index = toupper((unsigned char)letter[0]) - 'A';
    if (index < 0 || index >= 26)
        return 0;
    pthread_mutex_lock(&lock);
    struct drive *d = drives[index];
    char path[PATH_MAX];
    if (d)
        strcpy(path, d->path);
    pthread_mutex_unlock(&lock);
    if (!d)
        return 0;
    unmount_folder(path);
    return 1;
}

EXPORT void DokanCloseHandle(void *handle)
{
    struct drive *d = handle;
    if (DokanIsFileSystemRunning(d))
        unmount_folder(d->path);
    pthread_join(d->thread, NULL);
    pthread_mutex_lock(&lock);
    while (d->waiters > 0)
        pthread_cond_wait(&closed_changed, &lock);
    pthread_mutex_unlock(&lock);
    free(d);
}

EXPORT void DokanMapKernelToUserCreateFileFlags(uint32_t desired_access, uint32_t file_attributes,
                                                uint32_t create_options, uint32_t create_disposition,
                                                uint32_t *out_desired_access, int32_t *out_attributes_and_flags,
                                                int32_t *out_creation_disposition)
{
    (void)create_options;
    static const int32_t modes[] = {
        [FILE_SUPERSEDE] = 2, [FILE_OPEN] = 3, [FILE_CREATE] = 1,
        [FILE_OPEN_IF] = 4, [FILE_OVERWRITE] = 5, [FILE_OVERWRITE_IF] = 2,
    };
    if (out_desired_access)
        *out_desired_access = desired_access;
    if (out_attributes_and_flags)
        *out_attributes_and_flags = (int32_t)file_attributes;
    if (out_creation_disposition)
        *out_creation_disposition = create_disposition <= FILE_OVERWRITE_IF ? modes[create_disposition] : 0;
}

EXPORT NTSTATUS DokanNtStatusFromWin32(int32_t error)
{
    switch (error) {
    case 2: return 0xC0000034;
    case 3: return 0xC000003A;
    case 5: return 0xC0000022;
    case 32: return 0xC0000043;
    case 80: case 183: return 0xC0000035;
    default: return 0xC0000001;
    }
}
