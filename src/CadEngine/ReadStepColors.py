"""Reads a STEP file with its colours and writes the mesh files ValmeLix renders.

Usage: python -I ReadStepColors.py <step-job.json>
The job file holds {"input": <STEP path>, "output": <folder>}. The output folder receives
cad_materials.json, ColorMesh.fcm, ColorMesh.stl and model_info.json; on success the
last line on stdout is FCM_STEP_OK.
"""
import contextlib
import json
import math
import os
import struct
import sys

# Colour of parts the CAD file leaves uncoloured (CadMaterialPart defaults).
ANTHRACITE = [40, 43, 47]
SOURCE_CAD = "Colori del file CAD"
SOURCE_NONE = "Antracite provvisorio: colore non presente nel CAD"
# The program refuses meshes above this many triangles.
MAX_TRIANGLES = 500_000


class StepError(Exception):
    """An error with a message meant for the user."""


def fail(message):
    sys.stderr.write(message.strip() + "\n")
    sys.exit(1)


def to_srgb(channel):
    # gmsh hands out OpenCASCADE's linear RGB (OCCT >= 7.5); turn it back into the
    # sRGB value written in the STEP file.
    c = channel / 255.0
    c = 12.92 * c if c <= 0.0031308 else 1.055 * c ** (1 / 2.4) - 0.055
    return max(0, min(255, int(round(c * 255))))


@contextlib.contextmanager
def quiet():
    # OpenCASCADE prints straight to the process streams; keep them clean for our messages.
    sys.stdout.flush()
    sys.stderr.flush()
    saved = [os.dup(1), os.dup(2)]
    null = os.open(os.devnull, os.O_WRONLY)
    try:
        os.dup2(null, 1)
        os.dup2(null, 2)
        yield
    finally:
        os.dup2(saved[0], 1)
        os.dup2(saved[1], 2)
        for fd in saved + [null]:
            os.close(fd)


def entity_color(gmsh, dim, tag):
    # Entities without a colour report alpha 0.
    r, g, b, a = gmsh.model.getColor(dim, tag)
    if a == 0:
        return None
    return (to_srgb(r), to_srgb(g), to_srgb(b))


def entity_name(gmsh, dim, tag):
    # Imported names look like "Shapes/Assembly/1/Part": keep the last segment.
    name = gmsh.model.getEntityName(dim, tag) or ""
    name = name.strip().rstrip("/").split("/")[-1].strip()
    return name


def collect_parts(gmsh):
    """Groups surfaces into parts: one per solid and colour. Returns (parts, surface -> part id)."""
    parts = []
    surface_part = {}
    groups = {}

    def add(owner, base_name, color, surface):
        key = (owner, color)
        if key not in groups:
            groups[key] = len(parts)
            parts.append({"owner": owner, "base": base_name, "color": color})
        surface_part[surface] = groups[key]

    volumes = [t for _, t in gmsh.model.getEntities(3)]
    for index, volume in enumerate(volumes, 1):
        name = entity_name(gmsh, 3, volume) or "Solido %d" % index
        volume_color = entity_color(gmsh, 3, volume)
        boundary = gmsh.model.getBoundary([(3, volume)], combined=False, oriented=False, recursive=False)
        for dim, surface in boundary:
            surface = abs(surface)
            if dim != 2 or surface in surface_part:
                continue
            add(("v", volume), name, entity_color(gmsh, 2, surface) or volume_color, surface)

    # Surfaces outside any solid (shells, loose faces).
    loose = [t for _, t in gmsh.model.getEntities(2) if t not in surface_part]
    for surface in loose:
        name = entity_name(gmsh, 2, surface) or "Superficie"
        add(("s", name), name, entity_color(gmsh, 2, surface), surface)

    # A solid split by colour gets numbered names: "Corpo (1)", "Corpo (2)".
    counts = {}
    for part in parts:
        counts[part["owner"]] = counts.get(part["owner"], 0) + 1
    seen = {}
    for part in parts:
        owner = part["owner"]
        if counts[owner] > 1:
            seen[owner] = seen.get(owner, 0) + 1
            part["name"] = "%s (%d)" % (part["base"], seen[owner])
        else:
            part["name"] = part["base"]
    return parts, surface_part


def mesh_triangles(gmsh, surface_part):
    """Returns a list of (part id, (x, y, z) * 3) from the current 2D mesh."""
    tags, coords, _ = gmsh.model.mesh.getNodes(-1, -1, True, False)
    tags = list(tags)
    coords = list(coords)
    points = {}
    for i, tag in enumerate(tags):
        points[int(tag)] = (float(coords[3 * i]), float(coords[3 * i + 1]), float(coords[3 * i + 2]))
    triangles = []
    for surface, part in surface_part.items():
        types, _, nodes = gmsh.model.mesh.getElements(2, surface)
        for element_type, node_list in zip(types, nodes):
            node_list = [int(n) for n in node_list]
            if element_type == 2:  # 3-node triangle
                for i in range(0, len(node_list), 3):
                    triangles.append((part, points[node_list[i]], points[node_list[i + 1]], points[node_list[i + 2]]))
            elif element_type == 3:  # 4-node quadrangle, split in two
                for i in range(0, len(node_list), 4):
                    a, b, c, d = (points[n] for n in node_list[i:i + 4])
                    triangles.append((part, a, b, c))
                    triangles.append((part, a, c, d))
    return triangles


def generate_mesh(gmsh):
    """Meshes the surfaces, coarsening until the triangle count fits."""
    xmin, ymin, zmin, xmax, ymax, zmax = gmsh.model.getBoundingBox(-1, -1)
    diagonal = math.sqrt((xmax - xmin) ** 2 + (ymax - ymin) ** 2 + (zmax - zmin) ** 2)
    if not diagonal > 0 or not math.isfinite(diagonal):
        raise StepError("Il modello STEP non ha dimensioni valide.")
    # About 12 elements per full turn of a curved face, never finer than diagonal/150:
    # enough for the shaded views, and long thin pins stay light.
    curvature, smallest, largest = 12, diagonal / 150, diagonal / 25
    for _ in range(4):
        gmsh.option.setNumber("Mesh.MeshSizeFromCurvature", curvature)
        gmsh.option.setNumber("Mesh.MeshSizeMin", smallest)
        gmsh.option.setNumber("Mesh.MeshSizeMax", largest)
        gmsh.model.mesh.clear()
        gmsh.model.mesh.generate(2)
        count = len(gmsh.model.mesh.getElementsByType(2)[0])
        if count <= MAX_TRIANGLES:
            return
        curvature, smallest, largest = max(6, curvature // 2), smallest * 2, largest * 2
    raise StepError("Modello STEP troppo dettagliato: oltre 500.000 triangoli.")


def write_outputs(output, parts, triangles):
    os.makedirs(output, exist_ok=True)
    materials = []
    for part_id, part in enumerate(parts):
        color = part["color"]
        rgb = list(color) if color is not None else list(ANTHRACITE)
        materials.append({
            "id": part_id,
            "name": part["name"],
            "rgb": rgb,
            "originalRgb": list(rgb),
            "hasCadColor": color is not None,
            "source": SOURCE_CAD if color is not None else SOURCE_NONE,
        })
    document = {
        "parts": materials,
        "hasCadColors": any(m["hasCadColor"] for m in materials),
        "reference": "",
        "userVerified": False,
    }
    with open(os.path.join(output, "cad_materials.json"), "w", encoding="utf-8") as f:
        json.dump(document, f, ensure_ascii=False, indent=2)

    # ColorMesh.fcm: "FCMMESH1", uint32 count, then int32 part id + 9 float32 per triangle.
    with open(os.path.join(output, "ColorMesh.fcm"), "wb") as f:
        f.write(b"FCMMESH1")
        f.write(struct.pack("<I", len(triangles)))
        for part, a, b, c in triangles:
            f.write(struct.pack("<i9f", part, *a, *b, *c))

    # Binary STL of the same triangles.
    with open(os.path.join(output, "ColorMesh.stl"), "wb") as f:
        f.write(b"ValmeLix STEP mesh".ljust(80, b" "))
        f.write(struct.pack("<I", len(triangles)))
        for _, a, b, c in triangles:
            u = (b[0] - a[0], b[1] - a[1], b[2] - a[2])
            v = (c[0] - a[0], c[1] - a[1], c[2] - a[2])
            n = (u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0])
            length = math.sqrt(n[0] ** 2 + n[1] ** 2 + n[2] ** 2) or 1.0
            f.write(struct.pack("<12fH", n[0] / length, n[1] / length, n[2] / length, *a, *b, *c, 0))

    # Extents from the mesh nodes, which lie on the real surfaces.
    lo = [min(p[k] for t in triangles for p in t[1:]) for k in range(3)]
    hi = [max(p[k] for t in triangles for p in t[1:]) for k in range(3)]
    info = {
        "bounds_mm": [hi[k] - lo[k] for k in range(3)],
        "min_mm": lo,
        "max_mm": hi,
        "parts": len(parts),
        "triangles": len(triangles),
    }
    with open(os.path.join(output, "model_info.json"), "w", encoding="utf-8") as f:
        json.dump(info, f, indent=2)


def convert(source, output):
    try:
        import gmsh
    except ImportError:
        raise StepError("Modulo gmsh non disponibile nel motore CAD locale.")
    if not os.path.isfile(source):
        raise StepError("File STEP non trovato: " + source)
    gmsh.initialize(readConfigFiles=False)
    try:
        gmsh.option.setNumber("General.Terminal", 0)
        gmsh.option.setNumber("Geometry.OCCImportLabels", 1)
        gmsh.option.setString("Geometry.OCCTargetUnit", "MM")
        gmsh.logger.start()
        try:
            with quiet():
                gmsh.model.add("step")
                gmsh.model.occ.importShapes(source)
                gmsh.model.occ.synchronize()
        except Exception:
            raise StepError("Il file STEP non è leggibile." + last_error(gmsh))
        parts, surface_part = collect_parts(gmsh)
        if not surface_part:
            raise StepError("Il file STEP non contiene superfici.")
        try:
            with quiet():
                generate_mesh(gmsh)
        except StepError:
            raise
        except Exception:
            raise StepError("Generazione della mesh non riuscita." + last_error(gmsh))
        triangles = mesh_triangles(gmsh, surface_part)
        if not triangles:
            raise StepError("Mesh vuota: il file STEP non ha superfici utilizzabili.")
        if len(triangles) > MAX_TRIANGLES:
            raise StepError("Modello STEP troppo dettagliato: oltre 500.000 triangoli.")
        # Keep only parts that received triangles, renumbered from 0.
        used = sorted({t[0] for t in triangles})
        remap = {old: new for new, old in enumerate(used)}
        parts = [parts[i] for i in used]
        triangles = [(remap[p], a, b, c) for p, a, b, c in triangles]
        write_outputs(output, parts, triangles)
        return len(parts), len(triangles)
    finally:
        gmsh.finalize()


def last_error(gmsh):
    try:
        errors = [m for m in gmsh.logger.get() if m.startswith("Error")]
        return " (dettaglio: %s)" % errors[-1].split(":", 1)[-1].strip() if errors else ""
    except Exception:
        return ""


def main(argv):
    if len(argv) != 2:
        fail("Uso: ReadStepColors.py <step-job.json>")
    try:
        with open(argv[1], encoding="utf-8") as f:
            job = json.load(f)
        source, output = job["input"], job["output"]
    except (OSError, ValueError, KeyError, TypeError):
        fail("File di lavoro STEP non valido.")
    try:
        parts, triangles = convert(source, output)
    except StepError as error:
        fail(str(error))
    except Exception as error:
        fail("Conversione STEP interrotta: %s" % error)
    sys.stdout.write("Parti: %d, triangoli: %d\n" % (parts, triangles))
    sys.stdout.write("FCM_STEP_OK\n")
    sys.stdout.flush()


if __name__ == "__main__":
    main(sys.argv)
