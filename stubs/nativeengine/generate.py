#!/usr/bin/env python3
# Stand-in for the native engine (libnativeengine): generator of nativeengine_generated.c.
# Reads every [DllImport("nativeengine")] declaration of Ixtarex.Engine and Game and writes
# one C function per entry point with the C signature its declaration marshals to. Entry points
# written by hand in nativeengine.c (lines starting with "EXPORT") are skipped.
# Generated behaviour: *_Construct returns a new handle (and logs it), *_Destruct drops the handle's stored values,
# Get/Is + Set pairs store and return values per handle, everything else does nothing and returns 0.
# Run: python3 stubs/nativeengine/generate.py   (from anywhere)
import glob, os, re

HERE = os.path.dirname(os.path.abspath(__file__))
ROOT = os.path.normpath(os.path.join(HERE, '..', '..'))
SOURCES = sorted(glob.glob(os.path.join(ROOT, 'Ixtarex.Engine', '**', '*.cs'), recursive=True) +
                 glob.glob(os.path.join(ROOT, 'Game', '**', '*.cs'), recursive=True))

# struct types passed by value, and struct sizes for values passed through a pointer
BYVALUE = {'Color32': 'ne_color32', 'RenderStatsType': 'ne_renderstats'}
SIZES = {'Vector2': 8, 'Vector3': 12, 'Vector4': 16, 'Quaternion': 16, 'Color': 16, 'Color32': 4,
         'Rect': 16, 'Matrix': 64, 'Matrix4': 64}
SCALARS = {'IntPtr': 'void*', 'int': 'int', 'Int32': 'int', 'uint': 'unsigned int', 'UInt32': 'unsigned int',
           'UInt64': 'uint64_t', 'ulong': 'uint64_t', 'long': 'int64_t', 'Int64': 'int64_t', 'float': 'float',
           'Single': 'float', 'double': 'double', 'Double': 'double', 'string': 'const char*', 'String': 'const char*',
           'void': 'void', 'string[]': 'const char**', 'String[]': 'const char**'}


def strip_comments(s):
    s = re.sub(r'/\*.*?\*/', ' ', s, flags=re.S)
    return re.sub(r'//[^\n]*', '', s)


texts = {f: open(f, encoding='utf-8-sig', errors='replace').read() for f in SOURCES}
code = {f: strip_comments(t) for f, t in texts.items()}
alltext = '\n'.join(code.values())
enums = set(re.findall(r'\benum\s+(\w+)', alltext))
delegates = set(re.findall(r'\bdelegate\s+[\w.\[\]<>]+\s+(\w+)\s*\(', alltext))


def ctype(t, marshal, where):
    t = re.sub(r'^(global::)?(System\.)?', '', t.strip())
    short = t.split('.')[-1]
    if short in ('bool', 'Boolean'):
        return 'unsigned char' if marshal in ('U1', 'I1') else 'int'
    if t in SCALARS:
        return SCALARS[t]
    if t.endswith('[]'):
        return 'void*'
    if short in BYVALUE:
        return BYVALUE[short]
    if short in enums:
        return 'int'
    if short in delegates:
        return 'void*'
    raise SystemExit('unknown type %s in %s' % (t, where))


decls = {}
for f, s in code.items():
    for m in re.finditer(r'\[\s*(?:System\.Runtime\.InteropServices\.)?DllImport(?:Attribute)?\s*\(([^)]*)\)\s*\]', s):
        if 'nativeengine' not in m.group(1) and 'Native.DllName' not in m.group(1):
            continue
        body = ' '.join(s[m.end():s.index(';', m.end())].split())
        mm = re.search(r'^(.*?)\bextern\s+(?:static\s+)?([\w.\[\]]+)\s+(\w+)\s*\((.*)\)$', body)
        ret_marshal = re.search(r'return\s*:\s*MarshalAs(?:Attribute)?\s*\(\s*(?:System\.Runtime\.InteropServices\.)?UnmanagedType\.(\w+)', mm.group(1))
        ep = re.search(r'EntryPoint\s*=\s*"(\w+)"', m.group(1))
        name = ep.group(1) if ep else mm.group(3)
        params = []
        for p in [p.strip() for p in re.split(r',(?![^\[(]*[\])])', mm.group(4)) if p.strip()]:
            pm = re.search(r'UnmanagedType\.(\w+)', p)
            p = re.sub(r'\[\s*\w[^\]]*\]', '', p)
            p = re.sub(r'\s*=.*$', '', p).split()
            byref = p[0] in ('ref', 'out', 'in')
            ptype = 'void*' if byref else ctype(' '.join(p[:-1]), pm and pm.group(1), name)
            params.append((ptype, p[-1]))
        decls[name] = (ctype(mm.group(2), ret_marshal and ret_marshal.group(1), name), params, mm.group(3), f)

handwritten = set(re.findall(r'^EXPORT\b[^(]*?\b(\w+)\s*\(', open(os.path.join(HERE, 'nativeengine.c')).read(), re.M))


def returns_string(name):
    # a returned IntPtr that the C# side reads as text
    for f, s in code.items():
        for m in re.finditer(r'\b%s\s*\(' % name, s):
            if re.search(r'extern[^;]*$', s[max(0, m.start() - 200):m.start()]):
                continue
            if re.search(r'PtrToString|NativeStringToString', s[max(0, m.start() - 120):m.start() + 400]):
                return True
    return False


def struct_size(name):
    # the struct type named next to the call site of a pointer getter/setter
    for f, s in code.items():
        for m in re.finditer(r'\b%s\s*\(' % name, s):
            if re.search(r'extern[^;]*$', s[max(0, m.start() - 200):m.start()]):
                continue
            for t in re.findall(r'\b(\w+)\s+(?:ret|value|result)\b', s[max(0, m.start() - 600):m.start()])[::-1]:
                if t in SIZES:
                    return SIZES[t]
    return 0


def split_name(name):
    # Class_GetX / Class_SetX / Class_IsX -> (Class, kind, X)
    m = re.match(r'^(.*?)_(Get|Set|Is)([A-Z]\w*)$', name)
    return (m.group(1), m.group(2), m.group(3)) if m else (None, None, None)


out = ['/* Stand-in for the native engine (libnativeengine): entry points generated by generate.py',
       ' * from the DllImport declarations. Do not edit; edit nativeengine.c or generate.py. */',
       '#include "nativeengine.h"', '']
for name in sorted(decls):
    if name in handwritten:
        continue
    ret, params, csname, f = decls[name]
    instance = bool(params) and params[0][1] == 'self'
    args = ', '.join('%s %s' % p for p in params) or 'void'
    handle = 'self' if instance else '0'
    rest = params[1:] if instance else params
    cls, kind, prop = split_name(name)
    key = '"%s_%s"' % (cls, prop) if cls else None
    body = None
    if name.endswith('_Destruct') and instance:
        body = 'ne_forget(self);'
    elif name.endswith('_Construct') and ret == 'void*':
        body = 'return ne_construct("%s");' % name[:-len('_Construct')]
    elif kind == 'Set' and len(rest) == 1:
        vt, vn = rest[0]
        getter = decls.get('%s_Get%s' % (cls, prop)) or decls.get('%s_Is%s' % (cls, prop))
        if vt == 'const char*':
            body = 'ne_set_str(%s, %s, %s);' % (handle, key, vn)
        elif vt in ('float', 'double'):
            body = 'ne_set_num(%s, %s, %s);' % (handle, key, vn)
        elif vt == 'void*' and getter and getter[0] == 'void':
            size = struct_size(name) or struct_size(name.replace('_Set', '_Get', 1))
            body = 'ne_set_bytes(%s, %s, %s, %d);' % (handle, key, vn, size) if size else None
        elif vt not in BYVALUE.values():
            body = 'ne_set_int(%s, %s, (int64_t)(intptr_t)%s);' % (handle, key, vn)
    elif kind in ('Get', 'Is') and not rest and ret != 'void':
        if ret == 'void*' and returns_string(name):
            body = 'return (void*)ne_get_str(%s, %s);' % (handle, key)
        elif ret in ('float', 'double'):
            body = 'return (%s)ne_get_num(%s, %s);' % (ret, handle, key)
        elif ret not in BYVALUE.values():
            body = 'return (%s)(intptr_t)ne_get_int(%s, %s);' % (ret, handle, key)
    elif kind == 'Get' and len(rest) == 1 and ret == 'void' and rest[0][0] == 'void*':
        body = 'ne_get_bytes(%s, %s, %s);' % (handle, key, rest[0][1])
    if body is not None and ret != 'void' and 'return' not in body:
        body += ' return 0;'
    if body is None:
        if ret == 'void':
            body = ''
        elif ret == 'void*' and returns_string(name):
            body = 'return (void*)"";'
        elif ret in BYVALUE.values():
            body = '%s r = {0}; return r;' % ret
        else:
            body = 'return 0;'
    out.append('EXPORT %s %s(%s) { %s }' % (ret, name, args, body))
    out[-1] = out[-1].replace('{  }', '{ }')

open(os.path.join(HERE, 'nativeengine_generated.c'), 'w').write('\n'.join(out) + '\n')
print('%d entry points, %d hand-written' % (len(decls), len(handwritten & set(decls))))
