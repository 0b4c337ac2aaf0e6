/*
 * Stand-in for the native component DebuggerComponents.dll, which on Windows drives the Win32
 * debug API. It does the same work with Linux ptrace and the build compiles it into the output
 * folders under that name. What it cannot know: ptrace does not tell a read from a write, so an
 * access violation is Dep when the faulting address is the instruction address, Write when that
 * address lies in a mapped page that the program may read but not write, and Read otherwise. The
 * context holds the low 32 bits of the x86-64 registers (on aarch64 the nearest ones: x0 to x5,
 * the frame pointer, sp for Esp and pc for Eip). Only the process's first thread is traced. A
 * process that the same .NET process started with Process can't be attached to: Process waits
 * for its own children and takes the stops that the debug loop waits for.
 */
#define _GNU_SOURCE
#include <elf.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/ptrace.h>
#include <sys/uio.h>
#include <sys/user.h>
#include <sys/wait.h>
#include <unistd.h>

/* Mirrors of CONTEXT, ExceptionInfo and DebuggerMessage in Structs.cs and ExceptionInfo.cs. */
typedef struct
{
    uint32_t ContextFlags, Dr0, Dr1, Dr2, Dr3, Dr6, Dr7;
    uint8_t FloatSave[112];
    uint32_t SegGs, SegFs, SegEs, SegDs;
    uint32_t Edi, Esi, Ebx, Edx, Ecx, Eax;
    uint32_t Ebp, Eip, SegCs, EFlags, Esp, SegSs;
    uint8_t ExtendedRegisters[512];
} CONTEXT;

typedef struct
{
    uint32_t ExceptionCode;
    const char *ExceptionMessage;
    uint32_t ExceptionAddress;
    int32_t AccessViolationType;
    uint32_t AccessViolationAddress;
    CONTEXT Context;
    uint8_t *ExceptionInstructions;
    int32_t ExceptionInstructionCount;
} ExceptionInfo;

typedef struct
{
    int32_t MessageType;
    const char *Message;
    ExceptionInfo Exception;
} DebuggerMessage;

typedef void (*Callback)(DebuggerMessage Value);

/* DebugMessageType and AccessViolationType in Enums.cs. */
enum { ProcessStarted = 1, ErrorStartingProcess = 2, Exception = 3, GetThreadContextFailed = 4, DebugActiveProcessFailed = 5 };
enum { Read = 1, Write = 2, Dep = 3 };

/* The sessions whose debug loop runs, so that Stop(Id) reaches the loops of that id only. */
struct Session
{
    int Id;
    volatile int Stop;
    struct Session *Next;
};
static struct Session *Sessions;
static pthread_mutex_t SessionsLock = PTHREAD_MUTEX_INITIALIZER;

static void Send(Callback Cb, int Type, const char *Text)
{
    DebuggerMessage Message = { Type, Text };
    Cb(Message);
}

/* Fills the context from the thread's registers and gives the full instruction address. */
static int ReadContext(pid_t Pid, CONTEXT *Context, unsigned long *Pc)
{
    struct user_regs_struct Regs;
    struct iovec Vector = { &Regs, sizeof Regs };
    if (ptrace(PTRACE_GETREGSET, Pid, NT_PRSTATUS, &Vector) == -1)
        return 0;
#if defined(__x86_64__)
    Context->Edi = Regs.rdi; Context->Esi = Regs.rsi; Context->Ebx = Regs.rbx;
    Context->Edx = Regs.rdx; Context->Ecx = Regs.rcx; Context->Eax = Regs.rax;
    Context->Ebp = Regs.rbp; Context->Esp = Regs.rsp; Context->Eip = *Pc = Regs.rip;
#else
    Context->Edi = Regs.regs[5]; Context->Esi = Regs.regs[4]; Context->Ebx = Regs.regs[3];
    Context->Edx = Regs.regs[2]; Context->Ecx = Regs.regs[1]; Context->Eax = Regs.regs[0];
    Context->Ebp = Regs.regs[29]; Context->Esp = Regs.sp; Context->Eip = *Pc = Regs.pc;
#endif
    return 1;
}

static int AccessViolationType(pid_t Pid, unsigned long Address, unsigned long Pc)
{
    char Path[32], Line[512], Permissions[5];
    unsigned long Start, End;
    int Type = Read;
    if (Address == Pc)
        return Dep;
    snprintf(Path, sizeof Path, "/proc/%d/maps", Pid);
    FILE *Maps = fopen(Path, "r");
    while (Maps && fgets(Line, sizeof Line, Maps))
        if (sscanf(Line, "%lx-%lx %4s", &Start, &End, Permissions) == 3 && Address >= Start && Address < End)
            Type = Permissions[0] == 'r' && Permissions[1] != 'w' ? Write : Read;
    if (Maps)
        fclose(Maps);
    return Type;
}

static void SendException(Callback Cb, pid_t Pid, int Signal)
{
    DebuggerMessage Message = { Exception };
    ExceptionInfo *Info = &Message.Exception;
    siginfo_t SignalInfo = { 0 };
    unsigned long Pc, Address;
    char Path[32];
    if (!ReadContext(Pid, &Info->Context, &Pc))
    {
        Send(Cb, GetThreadContextFailed, "The thread's registers could not be read.");
        return;
    }
    Info->ExceptionAddress = Pc;
    if (Signal == SIGILL)
    {
        Info->ExceptionCode = 0xC000001D;
        Info->ExceptionMessage = "Illegal instruction";
    }
    else if (Signal == SIGFPE)
    {
        Info->ExceptionCode = 0xC0000094;
        Info->ExceptionMessage = "Integer divide by zero";
    }
    else
    {
        ptrace(PTRACE_GETSIGINFO, Pid, 0, &SignalInfo);
        Address = (uintptr_t)SignalInfo.si_addr;
        Info->ExceptionCode = 0xC0000005;
        Info->ExceptionMessage = "Access violation";
        Info->AccessViolationAddress = Address;
        Info->AccessViolationType = AccessViolationType(Pid, Address, Pc);
    }

    /* Never freed: ExceptionInfo.ToString copies the bytes after the callback has returned. */
    Info->ExceptionInstructions = malloc(32);
    snprintf(Path, sizeof Path, "/proc/%d/mem", Pid);
    int Memory = open(Path, O_RDONLY);
    ssize_t Count = Memory == -1 ? -1 : pread(Memory, Info->ExceptionInstructions, 32, Pc);
    Info->ExceptionInstructionCount = Count > 0 ? Count : 0;
    if (Memory != -1)
        close(Memory);
    Cb(Message);
}

/* Runs until the program ends or Stop(Id) is called: a started program is then killed, an
 * attached one detached. Each fault is reported, then passed on. */
static void DebugLoop(pid_t Pid, Callback Cb, int Id, int Started)
{
    struct Session Self = { Id, 0 };
    int Status, Signal, Interrupted = 0;
    pthread_mutex_lock(&SessionsLock);
    Self.Next = Sessions;
    Sessions = &Self;
    pthread_mutex_unlock(&SessionsLock);
    if (Started)
        ptrace(PTRACE_CONT, Pid, 0, 0);

    for (;;)
    {
        pid_t Result = waitpid(Pid, &Status, __WALL | WNOHANG);
        if (Result == -1 || (Result == Pid && !WIFSTOPPED(Status)))
            break;
        if (Result == 0)
        {
            if (Self.Stop && Started)
                kill(Pid, SIGKILL);
            else if (Self.Stop && !Interrupted)
                Interrupted = ptrace(PTRACE_INTERRUPT, Pid, 0, 0) == 0;
            usleep(10000);
            continue;
        }
        /* Event stops (exec, interrupt, group stop) carry no signal to pass on. */
        Signal = Status >> 16 ? 0 : WSTOPSIG(Status);
        if (Signal == SIGSEGV || Signal == SIGBUS || Signal == SIGILL || Signal == SIGFPE)
            SendException(Cb, Pid, Signal);
        if (Self.Stop && !Started)
        {
            ptrace(PTRACE_DETACH, Pid, 0, Signal);
            break;
        }
        ptrace(PTRACE_CONT, Pid, 0, Signal);
    }

    pthread_mutex_lock(&SessionsLock);
    struct Session **Link = &Sessions;
    while (*Link != &Self)
        Link = &(*Link)->Next;
    *Link = Self.Next;
    pthread_mutex_unlock(&SessionsLock);
}

void StartProcess(const char *Path, Callback Cb, int Id)
{
    char *Arguments[] = { (char *)Path, NULL };
    int Status;
    pid_t Pid = fork();
    if (Pid == 0)
    {
        ptrace(PTRACE_TRACEME, 0, 0, 0);
        execv(Path, Arguments);
        _exit(127);
    }
    /* The child stops at its exec; it ends before that when the program can't be started. */
    if (Pid == -1 || waitpid(Pid, &Status, __WALL) != Pid || !WIFSTOPPED(Status))
    {
        Send(Cb, ErrorStartingProcess, "The process could not be started.");
        return;
    }
    ptrace(PTRACE_SETOPTIONS, Pid, 0, PTRACE_O_EXITKILL | PTRACE_O_TRACEEXEC);
    Send(Cb, ProcessStarted, Path);
    DebugLoop(Pid, Cb, Id, 1);
}

void Attach(int ProcessId, Callback Cb, int Id)
{
    /* Without PTRACE_O_EXITKILL the process runs on when its debugger ends. */
    if (ptrace(PTRACE_SEIZE, ProcessId, 0, PTRACE_O_TRACEEXEC) == -1)
    {
        Send(Cb, DebugActiveProcessFailed, "Could not attach to the process.");
        return;
    }
    DebugLoop(ProcessId, Cb, Id, 0);
}

void Stop(int Id)
{
    pthread_mutex_lock(&SessionsLock);
    for (struct Session *Item = Sessions; Item; Item = Item->Next)
        if (Item->Id == Id)
            Item->Stop = 1;
    pthread_mutex_unlock(&SessionsLock);
}
