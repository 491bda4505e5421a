#!/usr/bin/env python3
# Recomputes a project's NotCompilingYet block: builds, moves the files with errors into the
# block, and repeats until the build is green. With --reset it starts from an empty block, so
# every file that compiles comes in.
# usage (after a restore, in build order 001, 002, 003):
#   python3 .ci/not-compiling-yet.py Evdanex.AppStudio/Evdanex.AppStudio.csproj --reset
import sys, subprocess, re, os
proj = os.path.abspath(sys.argv[1]); d = os.path.dirname(proj)
reset = '--reset' in sys.argv
BEGIN = '  <ItemGroup Label="NotCompilingYet" Condition="\'$(FullBuild)\' != \'true\'">\n'; END = '  </ItemGroup>\n'
def read():
    t = open(proj).read()
    m = re.search(re.escape(BEGIN) + r'(.*?)' + re.escape(END), t, re.S)
    files = set(re.findall(r'<Compile Remove="([^"]+)" />', m.group(1))) if m else set()
    return t, m, files
def write(files):
    t, m, _ = read()
    body = BEGIN + ''.join(f'    <Compile Remove="{f}" />\n' + (f'    <EmbeddedResource Remove="{f[:-3]}" />\n' if f.endswith('.xaml.cs') else '') for f in sorted(files)) + END
    if m: t = t[:m.start()] + body + t[m.end():]
    else: t = t.replace('</Project>', body + '</Project>')
    open(proj, 'w').write(t)
t, m, files = read()
if reset: files = set()
for it in range(60):
    write(files)
    r = subprocess.run(['dotnet', 'build', proj, '--no-restore', '-v', 'q', '-clp:NoSummary'], capture_output=True, text=True)
    errs = set()
    for line in r.stdout.splitlines():
        mm = re.match(r'^(/.*?)\(\d+,\d+\): error', line)
        if mm:
            p = os.path.relpath(mm.group(1), d)
            if p.startswith('obj') and p.endswith('.xaml.g.cs'): p = re.sub(r'^obj/[^/]+/[^/]+/', '', p).replace('.xaml.g.cs', '.xaml.cs')
            if p.endswith('.xaml'): p += '.cs'
            if not p.startswith('..') and not p.startswith('obj'): errs.add(p)
        elif ' error ' in line:
            mm = re.match(r'^(\S.*?\.xaml)(\(|:)', line)
            if mm and line.rstrip().endswith('[' + proj + ']'): errs.add(os.path.relpath(os.path.join(d, mm.group(1)), d) + '.cs')
    other = [l for l in r.stdout.splitlines() if ': error' in l and not re.match(r'^(/.*?)\(\d+,\d+\): error', l)]
    print(it, 'errors in', len(errs), 'files; excluded', len(files), flush=True)
    if not errs:
        if other: print('\n'.join(other[:20]))
        break
    files |= errs
