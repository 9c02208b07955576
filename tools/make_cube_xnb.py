#!/usr/bin/env python3
"""Writes 002_ProjectB/Content/Placeholders/mdl_def.xnb: the blank placeholder model, a unit cube.

MGCB's model importer (Assimp) has no native library for this machine (it needs a newer glibc),
so the placeholder model is written straight in the XNB layout that MonoGame's ModelReader reads:
one bone, one mesh with one part (position, normal, texture coordinate; 16-bit indices) and a white BasicEffect.
"""
import os
import struct

def seven_bit(value):
    out = b''
    while value >= 0x80:
        out += bytes([(value & 0x7F) | 0x80])
        value >>= 7
    return out + bytes([value])

def string(text):
    data = text.encode('utf-8')
    return seven_bit(len(data)) + data

READERS = ['ModelReader', 'VertexBufferReader', 'VertexDeclarationReader', 'IndexBufferReader', 'BasicEffectReader']
MODEL, VERTEX_BUFFER, VERTEX_DECLARATION, INDEX_BUFFER, BASIC_EFFECT = range(1, 6)

# faces: outward normal, then the axes u and v that span the face
FACES = [((0, 0, 1), (1, 0, 0), (0, 1, 0)), ((0, 0, -1), (0, 1, 0), (1, 0, 0)),
         ((1, 0, 0), (0, 1, 0), (0, 0, 1)), ((-1, 0, 0), (0, 0, 1), (0, 1, 0)),
         ((0, 1, 0), (0, 0, 1), (1, 0, 0)), ((0, -1, 0), (1, 0, 0), (0, 0, 1))]

vertices, indices = b'', []
for normal, u, v in FACES:
    base = len(indices) // 6 * 4
    for su, sv in ((0, 0), (1, 0), (1, 1), (0, 1)):
        position = [0.5 * n + (su - 0.5) * a + (sv - 0.5) * b for n, a, b in zip(normal, u, v)]
        vertices += struct.pack('<8f', *position, *normal, su, sv)
    indices += [base, base + 1, base + 2, base, base + 2, base + 3]

identity = struct.pack('<16f', 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1)
model = (seven_bit(MODEL)
         + struct.pack('<I', 1) + seven_bit(0) + identity      # one bone, no name
         + bytes([0]) + struct.pack('<I', 0)                    # no parent, no children
         + struct.pack('<i', 1) + seven_bit(0) + bytes([1])     # one mesh, no name, on bone 0
         + struct.pack('<4f', 0, 0, 0, 0.87) + seven_bit(0)     # bounding sphere, no tag
         + struct.pack('<i', 1)                                 # one part
         + struct.pack('<4i', 0, 24, 0, 12) + seven_bit(0)      # vertex offset and count, start index, triangles
         + seven_bit(1) + seven_bit(2) + seven_bit(3)           # shared vertex buffer, index buffer, effect
         + bytes([1]) + seven_bit(0))                           # root bone 0, no tag
declaration = struct.pack('<2i', 32, 3) + struct.pack('<4i', 0, 2, 0, 0) + struct.pack('<4i', 12, 2, 3, 0) + struct.pack('<4i', 24, 1, 2, 0)
vertex_buffer = seven_bit(VERTEX_BUFFER) + declaration + struct.pack('<I', 24) + vertices
index_data = struct.pack('<%dH' % len(indices), *indices)
index_buffer = seven_bit(INDEX_BUFFER) + bytes([1]) + struct.pack('<i', len(index_data)) + index_data
effect = seven_bit(BASIC_EFFECT) + string('') + struct.pack('<3f3f3f2f', 1, 1, 1, 0, 0, 0, 0, 0, 0, 16, 1) + bytes([0])

body = seven_bit(len(READERS))
for reader in READERS:
    body += string('Microsoft.Xna.Framework.Content.%s, MonoGame.Framework' % reader) + struct.pack('<i', 0)
body += seven_bit(3) + model + vertex_buffer + index_buffer + effect

path = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', '002_ProjectB', 'Content', 'Placeholders', 'mdl_def.xnb')
with open(path, 'wb') as f:
    f.write(b'XNBd' + bytes([5, 0]) + struct.pack('<i', len(body) + 10) + body)
