/* Native start for Loader.exe under Mono: out/Loader runs out/Loader.exe beside it through Mono's
 * embedding API, so the process's main module is this program and the program's folder is out/,
 * as on Windows (started as "mono Loader.exe", the main module would be the runtime).
 * It does not go through mkbundle: a mkbundle'd program starts every managed .exe it launches
 * (the engine's node.exe) as itself, so the engine could never run. Here Mono launches them
 * with the system's mono. */
#include <limits.h>
#include <string.h>
#include <unistd.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>

int main(int argc, char *argv[])
{
    char exe[PATH_MAX];
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 8);
    if (n <= 0)
        return 99;
    strcpy(exe + n, ".exe");

    mono_config_parse(NULL);
    MonoDomain *domain = mono_jit_init(exe);
    MonoAssembly *assembly = mono_domain_assembly_open(domain, exe);
    if (assembly == NULL)
        return 99;
    argv[0] = exe;
    int ret = mono_jit_exec(domain, assembly, argc, argv);
    mono_jit_cleanup(domain);
    return ret;
}
